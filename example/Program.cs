using LlamaApp.Llama;

// Lists the GGUF models under the folders given, their --models-preset text and a fit note for
// each, then lists them again whenever the folders settle after a change, until Enter is pressed.
if (args.Length == 0)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- FOLDER [FOLDER...]");
    return 1;
}

void ScanAndPrint()
{
    IReadOnlyList<EnrolledFolderModel> models = EnrolledFolderScanner.Scan(args);
    Console.WriteLine($"{models.Count} model(s):");
    foreach (EnrolledFolderModel model in models)
        Console.WriteLine($"  {model.Name}: {model.ModelPath} (projector: {model.MmprojPath ?? "none"}, draft: {model.DraftPath ?? "none"})");
    Console.WriteLine();
    Console.Write(EnrolledFolderScanner.RenderSections(models));
    ulong available = (ulong)GC.GetGCMemoryInfo().TotalAvailableMemoryBytes;
    foreach (EnrolledFolderModel model in models)
    {
        ulong size = 0;
        foreach (string file in LocalModelImport.CollectModelFiles(model.ModelPath))
            size += (ulong)new FileInfo(file).Length;
        HardwareFitVerdict verdict = HardwareFitHeuristic.Classify(new MemoryEstimate(size), [], available);
        Console.WriteLine($"{model.Name}: {verdict.Level}. {verdict.Note}");
    }
}

ScanAndPrint();
using EnrolledFolderWatcher watcher = new(args, () =>
{
    Console.WriteLine("-- the folders changed --");
    ScanAndPrint();
    return Task.CompletedTask;
});
Console.WriteLine("Watching; press Enter to stop.");
Console.ReadLine();
return 0;
