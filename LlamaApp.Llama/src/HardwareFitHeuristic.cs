namespace LlamaApp.Llama;

/// <summary>The verdict HardwareFitHeuristic.Classify produces for a memory estimate:
/// Devices is the snapshot the classification used, Note a one-clause explanation beyond the verdict label.</summary>
public sealed record HardwareFitVerdict
{
    public required HardwareFitLevel Level { get; init; }

    /// <summary>The estimated total, or 0 when the estimate is unknown.</summary>
    public ulong RequiredBytes { get; init; }

    /// <summary>The usable budget in bytes (0 when no free memory could be measured).</summary>
    public ulong BudgetBytes { get; init; }

    public IReadOnlyList<LlamaDevice> Devices { get; init; } = [];

    public string Note { get; init; } = "";
}

/// <summary>Classifies an estimate against the target's free RAM + free VRAM. Two layers:
///   Classify(requiredBytes, budgetBytes) — the three-level fitness rule.
///   Classify(MemoryEstimate, devices, availableSystemBytes) — Fit/Might/NoWay against
///   that machine's free RAM + free VRAM (75% of free system RAM, free VRAM as-is). Offloading across both is OK — performance
///   warning is separate (the caller's job). An uninformative probe makes Might's copy honest ("availability couldn't
///   be checked"); a successful probe with no free VRAM keeps copy focused on total memory use.</summary>
public static class HardwareFitHeuristic
{
    /// <summary>
    /// Requirements up to 90% of the budget count as Fit. Example: a 10 GB budget accepts up to 9
    /// GB.
    /// </summary>
    public const double ComfortFactor = 0.9;
    /// <summary>
    /// Above 125% of the budget the result is NoWay. Example: a 10 GB budget rejects anything over
    /// 12.5 GB.
    /// </summary>
    public const double OptimismFactor = 1.25;

    /// <summary>Fit within 90% of the budget, Might up to 125% of it or when either size is unknown, NoWay beyond.</summary>
    public static HardwareFitLevel Classify(ulong requiredBytes, ulong budgetBytes) =>
        requiredBytes == 0 || budgetBytes == 0 ? HardwareFitLevel.Might         // unknown size — don't gatekeep
        : requiredBytes <= budgetBytes * ComfortFactor ? HardwareFitLevel.Fit   // 0.9·budget comfort window
        : requiredBytes <= budgetBytes * OptimismFactor ? HardwareFitLevel.Might // 0.9..1.25 — nudge down a size
        : HardwareFitLevel.NoWay;

    /// <summary>Classification taking pre-fetched state (no process spawn in the thresholding itself).
    /// Budget = sum(devices[].FreeBytes) + 75% of availableSystemBytes; free VRAM counted as-is,
    /// no address-space deduction. availableSystemBytes null — the caller couldn't read free RAM — makes the budget VRAM-only;
    /// a budget of 0 yields Might with a "free memory couldn't be measured" note.</summary>
    public static HardwareFitVerdict Classify(MemoryEstimate estimate, IReadOnlyList<LlamaDevice> devices, ulong? availableSystemBytes) =>
        Classify(estimate, devices, availableSystemBytes, deviceProbeSucceeded: true);

    /// <summary>Ordinary classification against a device probe. Successful/zero-free VRAM is evidence; unknown
    /// probes show Might with an honest note rather than implying useful memory is absent.</summary>
    public static HardwareFitVerdict Classify(MemoryEstimate estimate, DeviceProbe probe, ulong? availableSystemBytes) =>
        Classify(estimate, probe.Devices, availableSystemBytes, probe.Succeeded);

    private static HardwareFitVerdict Classify(
        MemoryEstimate estimate, IReadOnlyList<LlamaDevice> devices, ulong? availableSystemBytes, bool deviceProbeSucceeded)
    {
        // Free VRAM is summed over every listed device, as if all could share one model.
        ulong freeVram = MemoryFit.SumFreeVram(devices);
        // Only 75% of free system RAM counts toward the budget, while free VRAM counts in full.
        // Example: 4 GB free VRAM plus 16 GB free RAM gives a budget of 4 + 12 = 16 GB.
        ulong budget = freeVram + (availableSystemBytes is { } sys ? (ulong)(sys * 0.75) : 0);

        // An unknown estimate is checked before the probe and budget checks, so the catalog note
        // wins even when neither could be measured. RequiredBytes stays 0 here.
        if (estimate.IsUnknown)
            return new HardwareFitVerdict
            {
                Level = HardwareFitLevel.Might,
                BudgetBytes = budget,
                Devices = devices,
                Note = "Might fit: the catalog doesn't say how big this one is."
            };

        // A failed probe yields Might whatever the budget is, because a budget without VRAM would
        // understate what the machine has.
        if (!deviceProbeSucceeded)
            return new HardwareFitVerdict
            {
                Level = HardwareFitLevel.Might,
                RequiredBytes = estimate.TotalBytes,
                BudgetBytes = budget,
                Devices = devices,
                Note = "Might fit: GPU availability couldn't be checked yet, so memory use and performance are not yet known."
            };

        // This check runs only after a successful probe. That probe found no free VRAM and no free
        // RAM was read, so there is nothing to compare against. BudgetBytes is left at 0.
        if (budget == 0)
            return new HardwareFitVerdict
            {
                Level = HardwareFitLevel.Might,
                RequiredBytes = estimate.TotalBytes,
                Devices = devices,
                Note = "Might fit: this machine's free memory couldn't be measured."
            };

        ulong required = estimate.TotalBytes;
        HardwareFitLevel level = Classify(required, budget);

        switch (level)
        {
            case HardwareFitLevel.Fit:
                // The note claims a full GPU run only when the whole estimate fits in free VRAM.
                // Otherwise any listed device means a split run, and no devices means CPU only.
                string where = devices.Count > 0 && required <= freeVram
                    ? $"runs fully in {MemoryFit.FormatBytes(freeVram)} of GPU memory"
                    : devices.Count > 0
                        ? "runs split across GPU memory and system RAM; loading and responses may be slower than with full GPU offload"
                        : "runs in system memory; loading and responses may be slow without GPU acceleration";
                return new HardwareFitVerdict
                {
                    Level = HardwareFitLevel.Fit,
                    RequiredBytes = required,
                    BudgetBytes = budget,
                    Devices = devices,
                    Note = $"Fits: needs about {MemoryFit.FormatBytes(required)}, {where}."
                };
            case HardwareFitLevel.Might:
                // Whether the model fits in the usable budget at all, or sits just over it — different copy
                // for each, plus an extra clause when the run would lean on system memory.
                bool fits = required <= budget;
                // Might covers both just under and just over the budget. Example: with a 10 GB
                // budget, 9.5 GB is a "tight fit" and 12 GB is "might fit". Both stay under the
                // 12.5 GB NoWay line.
                string slowerNote = required > freeVram
                    ? " If it runs using system memory, loading and responses may be slow."
                    : "";
                return new HardwareFitVerdict
                {
                    Level = HardwareFitLevel.Might,
                    RequiredBytes = required,
                    BudgetBytes = budget,
                    Devices = devices,
                    Note = (fits
                               ? $"Tight fit: needs about {MemoryFit.FormatBytes(required)}, " +
                                 $"only {MemoryFit.FormatBytes(budget)} usable — little headroom for longer chats."
                               : $"Might fit: needs about {MemoryFit.FormatBytes(required)}, " +
                                 $"only {MemoryFit.FormatBytes(budget)} usable — a smaller version or " +
                                 $"closing other apps may make it fit.") + slowerNote
                };
            // NoWay is the only level left after Fit and Might, so it falls through to this
            // branch.
            default: // NoWay
                return new HardwareFitVerdict
                {
                    Level = HardwareFitLevel.NoWay,
                    RequiredBytes = required,
                    BudgetBytes = budget,
                    Devices = devices,
                    Note = $"Won't fit: needs about {MemoryFit.FormatBytes(required)}, " +
                           $"but only {MemoryFit.FormatBytes(budget)} is usable on this machine."
                };
        }
    }
}
