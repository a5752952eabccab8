using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LlamaApp.Common;

namespace LlamaApp.Llama;

/// <summary>
/// A model recognised under one of the user's top folders: its catalogue id (the model file's stem)
/// and the GGUF files that make a llama-server instance for it.
/// </summary>
/// <param name="Name">The model's catalogue id: its file's stem, or a split set's base name.</param>
/// <param name="ModelPath">The main GGUF file - the one a llama-server is pointed at.</param>
/// <param name="MmprojPath">The vision projector, or <c>null</c> when there is none.</param>
/// <param name="DraftPath">The draft model for speculative decoding, or <c>null</c> when there is none.</param>
public sealed record EnrolledFolderModel(string Name, string ModelPath, string? MmprojPath, string? DraftPath);

/// <summary>
/// Discovers the models under the user's "model folders" - any .gguf anywhere under any top folder,
/// unlimited depth - and renders the preset sections for them, with <em>no</em> import, copy, or move.
/// </summary>
/// <remarks>
/// <para>
/// No GGUF is ever read, copied, or moved: a catalogue entry is the .gguf path itself (or the first
/// shard of a split group), and llama's <c>--models-preset</c> launches it in place. The main model
/// may live directly on a top folder or arbitrarily deep below it; the companion files of each main
/// model are gathered by <see cref="LocalModelImport.CollectModelFiles"/>.
/// </para>
/// <para>
/// A file is only a model when its file name is not a draft or vision-projector name and, for a
/// shard-suffixed name, is a set's first shard (see <see cref="IsMainModelFile"/>), so a bare-named
/// <c>mmproj-BF16.gguf</c> cannot surface as a model of its own. Ids that collide are disambiguated as
/// <c>parent-id</c> (then <c>parent-parent-id</c> on a further clash, then <c>id-2</c>, …). Unreadable
/// subtrees are skipped with a debug line; reparse points are not descended into, so a symlink cycle
/// can't loop.
/// </para>
/// </remarks>
public static class EnrolledFolderScanner
{
    /// <summary>
    /// The models found under <paramref name="roots"/> (non-existent or unusable roots are skipped),
    /// in catalogue order: by name, case-insensitively.
    /// </summary>
    /// <param name="excludeUnder">
    /// Directories to leave out (app- or preset-owned container folders, e.g. the built-in
    /// LlamaModels-style container): a .gguf under any of them is not a model here.
    /// </param>
    public static IReadOnlyList<EnrolledFolderModel> Scan(
        IEnumerable<string> roots,
        IEnumerable<string>? excludeUnder = null)
    {
        // Canonical directory paths to skip, precomputed once.
        List<string>? excluded = excludeUnder?.Where(e => !string.IsNullOrWhiteSpace(e))
            .Select(NormalizeRoot).OfType<string>().ToList();

        // Keyed by the main model's full path (dedups overlapping or nested roots): the path plus
        // the companion files gathered for that main model.
        Dictionary<string, (string MainPath, string? MmprojPath, string? DraftPath)> byPath =
            new(StringComparer.OrdinalIgnoreCase);
        // Each root is walked on its own; a main model reachable from two roots is caught by the
        // byPath check, so nested or overlapping roots never list a file twice.
        foreach (string raw in roots)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            string root;
            try
            {
                // NormalizeRoot returns null on a blank or invalid path, and the fallback
                // GetFullPath then throws into the catch below, so one bad root never stops the
                // others.
                root = NormalizeRoot(raw) ?? Path.GetFullPath(raw);   // throws on an invalid path
            }
            catch
            {
                Log.Debug("model folders: '" + raw + "' is not a valid path; skipped");
                continue;
            }
            // A root that is a file rather than a folder also fails this test and is skipped the
            // same way.
            if (!Directory.Exists(root))
            {
                Log.Debug("model folders: '" + root + "' does not exist; skipped");
                continue;
            }

            // Iterative depth-first walk with an explicit stack, so a pathological folder depth
            // cannot overflow the call stack.
            Stack<string> pending = new();
            pending.Push(root);
            while (pending.Count > 0)
            {
                // No GGUF is read, copied, or moved: a model is its .gguf in place. The candidates
                // are the current folder's direct .gguf children; each split group is gathered once
                // from its first shard, and only main-model file names qualify (IsMainModelFile).
                string currentDir = pending.Pop();
                // Both listings are taken in full inside the try, so a folder that becomes
                // unreadable partway through drops whole, never half-scanned.
                FileInfo[] ggufs;
                DirectoryInfo[] subdirs;
                try
                {
                    DirectoryInfo info = new(currentDir);
                    // Only direct children are matched here; deeper .gguf files are found when
                    // their own folder is popped.
                    ggufs = info.EnumerateFiles("*.gguf").ToArray();
                    subdirs = info.EnumerateDirectories().ToArray();
                }
                catch (Exception ex)
                {
                    Log.Debug($"model folders: '{currentDir}' can't be read ({ex.Message}); skipped");
                    continue;
                }

                foreach (FileInfo file in ggufs)
                {
                    try
                    {
                        // The name test runs before the exclusion and duplicate checks, so
                        // companions never reach CollectModelFiles.
                        if (!IsMainModelFile(file.FullName))
                            continue;   // vision projector, draft model, or a shard that isn't the set's first
                        string full = file.FullName;
                        // Exclusions are normalized with a trailing separator, so an excluded
                        // "C:\Models\" does not also exclude a sibling "C:\Models2\...".
                        if (excluded != null && excluded.Any(e => IsUnder(full, e)))
                            continue;   // the app's own container folders are not the user's models
                        if (byPath.ContainsKey(full))
                            continue;   // already catalogued (overlapping roots)
                        // Gathering once from the first shard resolves the companions of the whole set.
                        IReadOnlyList<string> found = LocalModelImport.CollectModelFiles(full);
                        string? mmproj = null;
                        string? draft = null;
                        // Only the first projector and the first draft in the gathered order are
                        // kept; any further ones are ignored.
                        foreach (string candidate in found)
                        {
                            if (LocalModelImport.IsMmprojPath(candidate))
                            { if (mmproj == null) mmproj = candidate; }
                            else if (IsDraftName(Path.GetFileName(candidate)))
                            { if (draft == null) draft = candidate; }
                        }
                        byPath[full] = (full, mmproj, draft);
                    }
                    catch (Exception ex)
                    {
                        // One failing file is logged and skipped; the rest of the folder still
                        // enrols.
                        Log.Debug($"model folders: '{file.FullName}' can't be enrolled ({ex.Message})");
                    }
                }

                foreach (DirectoryInfo subdir in subdirs)
                {
                    try
                    {
                        // Reading Attributes can itself throw on an inaccessible entry, which is
                        // why this sits inside its own try.
                        if ((subdir.Attributes & FileAttributes.ReparsePoint) != 0)
                            continue;   // linked trees can cycle and belong to the linker
                        // Stack order makes the walk depth-first with the last-listed subfolder
                        // first; catalogue order does not depend on it because NameAndOrder sorts.
                        pending.Push(subdir.FullName);
                    }
                    catch (Exception ex)
                    {
                        Log.Debug($"model folders: '{subdir.FullName}' can't be probed ({ex.Message}); skipped");
                    }
                }
            }
        }

        // Paths whose stem is empty or holds a bracket drop out in NameAndOrder, so fewer models
        // than main files can come back.
        return NameAndOrder(byPath);
    }

    /// <summary>
    /// Renders the llama-server <c>--models-preset</c> content for discovered models alone, through
    /// the shared section rendering (<see cref="LlamaManager.RenderModelsPresetIni"/>).
    /// </summary>
    public static string RenderSections(IEnumerable<EnrolledFolderModel> models)
        => LlamaManager.RenderModelsPresetIni(Array.Empty<KeyValuePair<string, int>>(), null, models);

    /// <summary>
    /// Whether a .gguf path is a standalone model file's entry point: not a multimodal projector,
    /// not a draft model, and - for shard-suffixed names - the set's first shard. The file NAME
    /// decides, never a "-of-" occurrence in the path. Used by the folder scan.
    /// </summary>
    private static bool IsMainModelFile(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        if (LocalModelImport.IsMmprojPath(path))
            return false;   // multimodal projector: a companion, not a model
        if (IsDraftName(name))
            return false;   // draft model (mtp-/dspark-/dflash-)
        // Shard-suffixed names: only a set's first shard is a model entry point; any other
        // single shard of a split group (e.g. Model-F16-00002-of-00004.gguf) is a companion.
        // A name containing "-of-" qualifies only when it has a shard-set base.
        bool hasOf = name.Contains("-of-", StringComparison.OrdinalIgnoreCase);
        // With no "-of-" the file is a model; with one, it needs a recognised shard base and the
        // "-00001-of-" marker. So "Model-00002-of-00004" is rejected, and so is "Best-of-Both"
        // when it has no shard base.
        return !hasOf
            || LocalModelImport.ShardSetBase(path) != null && name.Contains("-00001-of-", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether a file name is a speculative-decoding draft model: it starts with "mtp-", "dspark-",
    /// or "dflash-".
    /// </summary>
    internal static bool IsDraftName(string fileName)
        => fileName.StartsWith("mtp-", StringComparison.OrdinalIgnoreCase)
           || fileName.StartsWith("dspark-", StringComparison.OrdinalIgnoreCase)
           || fileName.StartsWith("dflash-", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Turns discovered paths into models, naming each by its file stem (see <see cref="StemOf"/>).
    /// A stem clash is namespaced <c>parent-id</c>; if that, too, clashes, it keeps going upward
    /// (<c>parent-parent-id</c>, …) until a distinct id is found; only then a <c>-N</c> counter
    /// (multiple ids would otherwise shadow each other in the GUI).
    /// Order is by name, case-insensitively.
    /// </summary>
    private static IReadOnlyList<EnrolledFolderModel> NameAndOrder(
        Dictionary<string, (string MainPath, string? MmprojPath, string? DraftPath)> byPath)
    {
        // The model's identity: its file stem, or a split set's base name.
        List<IGrouping<string, (string MainPath, string? MmprojPath, string? DraftPath, string? Stem)>> groups =
            byPath.Select(k => (MainPath: k.Value.MainPath,
                                MmprojPath: k.Value.MmprojPath,
                                DraftPath: k.Value.DraftPath,
                                Stem: StemOf(k.Value.MainPath)))
                .Where(e => e.Stem != null)
                .GroupBy(e => e.Stem!, StringComparer.OrdinalIgnoreCase)
                .OrderBy(g => g.Key, StringComparer.OrdinalIgnoreCase).ToList();

        // Pre-pass: an id that is unique across the whole scan must keep its plain name even if it
        // sorts after a clashing group's namespaced fallbacks - reserving a name used by any single
        // model, not only the ones already emitted, is what keeps the plain id stable as folders
        // are added.
        HashSet<string> reservedNames = new(StringComparer.OrdinalIgnoreCase);
        // Only ids held by exactly one model are reserved up front; members of a clashing group
        // reserve their names as they are emitted.
        foreach (var g in groups)
            if (g.Count() == 1) reservedNames.Add(g.Key);

        List<EnrolledFolderModel> models = new(byPath.Count);
        foreach (var group in groups)
        {
            // Within a clash, path order fixes who gets the earlier fallbacks, so names stay the
            // same between scans of unchanged folders.
            foreach (var e in group.OrderBy(e => e.MainPath, StringComparer.OrdinalIgnoreCase))
            {
                string name = group.Key;
                if (group.Count() > 1)
                {
                    // Walk upward naming each model after its own closest enclosing folder,
                    // stopping short of the drive root itself, then a -N counter as a last resort.
                    string? ancestor = Path.GetDirectoryName(Path.GetFullPath(e.MainPath));
                    // The length > 3 limit stops before a drive root like "C:\" (length 3), whose
                    // GetFileName is empty anyway.
                    if (ancestor != null && ancestor.Length > 3 && Path.GetFileName(ancestor) is { Length: > 0 } parentName)
                    {
                        // The first parent prefix is always applied to a clashing member, even
                        // when the plain name is not reserved, so no member of a clash keeps the
                        // bare id.
                        name = parentName + "-" + name;
                        ancestor = Path.GetDirectoryName(ancestor);
                    }

                    int counter = 2;
                    // Each pass prepends one more ancestor, e.g. "a\b\llama.gguf" goes llama to
                    // b-llama to a-b-llama; only when the ancestors run out does it fall back to
                    // "llama-2", "llama-3" and so on.
                    while (reservedNames.Contains(name))
                    {
                        if (ancestor != null && ancestor.Length > 3 && Path.GetFileName(ancestor) is { Length: > 0 } nextParentName)
                        {
                            name = nextParentName + "-" + name;
                            ancestor = Path.GetDirectoryName(ancestor);
                            continue;
                        }
                        // The counter is based on the bare key, not on the prefixed name, and it
                        // rises until a free one is found.
                        name = $"{group.Key}-{counter++}";
                    }
                }
                // A file or folder name can legally contain "]" (Windows is the
                // main host); the section id is embedded as "[<id>]" in the rendered
                // --models-preset text, where a stray "]" ends the section early and
                // "[" starts a nested one. Skip such a model with a log line rather
                // than emit a malformed section that could swallow its neighbours or
                // leave the server unable to parse the whole preset.
                if (!LlamaManager.IsSafeSectionId(name))
                {
                    Log.Warn("model folders: skipping unsafe section name '" + name + "'");
                    continue;
                }
                // Reserving the emitted name stops a later clash fallback from taking the same id.
                reservedNames.Add(name);
                models.Add(new EnrolledFolderModel(name, e.MainPath, e.MmprojPath, e.DraftPath));
            }
        }

        return models;
    }

    /// <summary>
    /// The catalogue id of a model: its file's stem, with a shard suffix stripped
    /// (<c>Model-00001-of-00002</c> → <c>Model</c>), and <c>null</c> when the result would be
    /// empty or unsafe for embedding as a llama-server <c>--models-preset</c> section id.
    /// </summary>
    private static string? StemOf(string path)
    {
        string stem = Path.GetFileNameWithoutExtension(path);
        string? shardBase = LocalModelImport.ShardSetBase(path);
        if (shardBase != null)
            stem = shardBase;
        // Rejecting bracketed stems here removes them before grouping; the later IsSafeSectionId
        // check covers names made with folder prefixes.
        if (stem.Length == 0 || stem.Contains(']') || stem.Contains('['))
            return null;
        return stem;
    }

    /// <summary>The full path of a directory, with a single trailing separator; <c>null</c> if it is blank or invalid.</summary>
    private static string? NormalizeRoot(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path))
                return null;
            // The trailing separator is added so that IsUnder's prefix test matches whole path
            // segments only.
            return Path.GetFullPath(path.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether <paramref name="path"/> starts with the normalized directory <paramref name="root"/> (an ordinal prefix test).</summary>
    private static bool IsUnder(string path, string root) => path.StartsWith(root, StringComparison.OrdinalIgnoreCase);
}
