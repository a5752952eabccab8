using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using LlamaApp.Common;

namespace LlamaApp.Llama;

/// <summary>
/// Decisions and helpers the server launcher uses (how to recognize a port bind failure or a
/// rejected preset option, whether to retry without the per-chat overrides, port preflight and
/// process cleanup).
/// </summary>
internal static partial class ServerLaunch
{
    /// <summary>
    /// Heuristic match for the llama server's "cannot bind" diagnostics. The tested llama-server
    /// emits "couldn't bind HTTP server socket..." and "Failed to bind..." lines; we match generously
    /// so a Windows-style wsaeaddrinuse message or .NET's standard EADDRINUSE wording is still caught.
    /// </summary>
    internal static bool IsBindFailure(string output)
    {
        if (string.IsNullOrWhiteSpace(output)) return false;
        // Each check is a case-insensitive substring test over the whole output, so a phrase such
        // as "failed to bind" that appears anywhere, even in an unrelated log line, counts as a
        // bind failure.
        return output.Contains("couldn't bind http server socket", StringComparison.OrdinalIgnoreCase)
            || output.Contains("could not bind http server socket", StringComparison.OrdinalIgnoreCase)
            || output.Contains("failed to bind", StringComparison.OrdinalIgnoreCase)
            || output.Contains("bind() failed", StringComparison.OrdinalIgnoreCase)
            || output.Contains("address already in use", StringComparison.OrdinalIgnoreCase)
            || output.Contains("eaddrinuse", StringComparison.OrdinalIgnoreCase)
            || output.Contains("wsaeaddrinuse", StringComparison.OrdinalIgnoreCase)
            || output.Contains("only one usage of each socket address", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Detect the llama-server's refusal to take an option from its preset file. This recognizes
    /// the diagnostic so the launcher can surface a readable error naming the rejected option
    /// instead of a bare exit code.
    /// </summary>
    internal static bool TryGetPresetRejection(string? output, [NotNullWhen(true)] out string? option)
    {
        option = null;
        if (string.IsNullOrEmpty(output)) return false;
        var match = PresetRejectionRegex().Match(output);
        if (!match.Success) return false;
        // The group cannot be empty, because the pattern needs at least one character that is not
        // a quote or a line break. Only the first rejection in the output is reported.
        option = match.Groups["option"].Value;
        return true;
    }

    /// <summary>Matches the server's preset option rejection message.</summary>
    [GeneratedRegex("option '(?<option>[^'\\r\\n]+)' not recognized in preset '[^'\\r\\n]+'", RegexOptions.CultureInvariant)]
    private static partial Regex PresetRejectionRegex();

    /// <summary>
    /// True when a launch rejected an option AND there are overrides worth dropping to retry without.
    /// Without overrides the rejection is a genuine configuration problem that re-launching
    /// identically cannot fix.
    /// </summary>
    internal static bool ShouldRetryWithDefaults(
        bool retryAllowed, bool hasActiveOverrides, string? rejectedOption, bool retryAlreadyUsed)
    {
        // All four must hold. Any rejected option counts, including an empty name: a null name
        // means no rejection was parsed, not that the rejection was harmless.
        return retryAllowed && hasActiveOverrides && rejectedOption is not null && !retryAlreadyUsed;
    }

    /// <summary>
    /// True when an in-place /reload rejection can be healed by a full relaunch without the
    /// per-chat overrides - but never when the caller cancelled while the reload was in flight
    /// (a cancelled ping would otherwise trigger a spurious relaunch the cancelled caller never
    /// expected).
    /// </summary>
    internal static bool ShouldRecoverFromLaunchRejection(
        bool retryAllowed, bool hasActiveOverrides, string? rejectedOption, bool cancellationRequested)
    {
        // Passing retryAlreadyUsed as false means the /reload path never counts earlier attempts.
        // Only cancellation or missing overrides stop a relaunch here.
        return !cancellationRequested
            && ShouldRetryWithDefaults(retryAllowed, hasActiveOverrides, rejectedOption, retryAlreadyUsed: false);
    }

    /// <summary>
    /// True when the writer may publish an effective-settings snapshot. The writer publishes only
    /// while the server is accepting /reload for the presets file it just wrote, so the snapshot
    /// owner can treat "no snapshot" as exactly "execution did not adopt the writer's presets":
    /// a lost ownership race, or a server running from another preset file.
    /// </summary>
    internal static bool ShouldPublishOverrides(bool writeSucceeded, bool reloadAccepted, bool serverUsesModelPresets)
    {
        // Any false input withholds the snapshot, which keeps "no snapshot" meaning exactly
        // "presets not adopted" for the owner.
        return writeSucceeded && reloadAccepted && serverUsesModelPresets;
    }

    /// <summary>
    /// True when the llama server ends up running fresh configuration from this preset file after a
    /// write - either because it just accepted /reload (it was already running) or because nothing is
    /// running and the caller will start it from the file that was just written. A stopped server's
    /// later start always reads the presets file from disk, so once the write lands the running
    /// configuration is already current; only a failed write (file missing or stale) leaves it out
    /// of date and needing a relaunch.
    /// </summary>
    internal static bool ReloadSucceeded(bool writeSucceeded, bool serverRunning, bool reloadAccepted, bool recovered = false)
    {
        // recovered: a reload rejection was healed by the launcher's relaunch-with-defaults
        // fallback, whose fresh start read the just-written file
        return writeSucceeded && (!serverRunning || reloadAccepted || recovered);
    }

    /// <summary>
    /// Message shown when the server cannot listen on its configured port. Names the address and
    /// port that failed to bind plus the actionable recovery options (stop the other process or
    /// pick a different port).
    /// </summary>
    internal static string PortInUseMessage(string listenAddress, int port)
    {
        return $"The llama server could not listen on http://{listenAddress}:{port} because that port is already in use. "
            + "Stop the other server or process using this port, or choose a different port in Llama settings. "
            + "For a manual llama CLI launch, pass --port <free-port>.";
    }

    /// <summary>
    /// Message shown when the server stays running but never becomes healthy within the startup
    /// window. This is also the common result when a port already in use was not reported as a
    /// bind failure.
    /// </summary>
    internal static string TimeoutMessage(string listenAddress, int port, TimeSpan timeout)
    {
        // The seconds are rounded to a whole number by the "0" format, so 2.6 seconds shows as
        // "3".
        return $"The llama server did not become ready on http://{listenAddress}:{port} within {timeout.TotalSeconds:0} seconds "
            + "(no successful health check). Check that the configured port is free and review the llama server log. "
            + "Choose a different port in Llama settings, or pass --port <free-port> for a manual llama CLI launch.";
    }

    /// <summary>
    /// Cheap preflight: true when an active TCP listener already occupies
    /// port + listenAddress (i.e. a bind would fail with WSAEADDRINUSE). Never gates a start
    /// on its own - callers log the outcome and let the launch decide, because listener
    /// enumeration can be unavailable (no IP-helper support) or lag real listen-state changes.
    /// The authoritative classification stays the server's own bind diagnostics.
    /// IPv4 only: IPv6 addresses are not second-guessed here.
    /// </summary>
    internal static bool IsPortOccupied(string listenAddress, int port)
    {
        // A hostname such as "localhost" does not parse as an address, so the check is skipped and
        // reports free. No name lookup is done here.
        if (!IPAddress.TryParse(listenAddress, out var requested) || requested.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        try
        {
            // The listener snapshot can be out of date by the time the server binds, so a false
            // result does not promise that the bind will succeed.
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners()
                .Any(endpoint => ListenersConflict(requested, endpoint, port));
        }
        catch (Exception ex)
        {
            // If listener enumeration throws, the port is reported as free, so the launch still
            // goes ahead and the bind diagnostics decide.
            Log.Debug($"server port preflight unavailable: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// True when a listener occupies this port in a way that conflicts with binding requested:
    /// same port, a wildcard listener on either side, or an exact address match. IPv4 only
    /// (address-family mismatch, e.g. an IPv6 listener on the same port number, never conflicts
    /// here).
    /// </summary>
    internal static bool ListenersConflict(IPAddress requested, IPEndPoint listener, int port)
    {
        // The family check keeps the IPAddress.Equals comparisons below to IPv4 only. An IPv6 or
        // dual-stack listener on the same port number is never reported.
        if (listener.Port != port || listener.AddressFamily != AddressFamily.InterNetwork)
        {
            return false;
        }
        return IPAddress.Any.Equals(requested)
            || IPAddress.Any.Equals(listener.Address)
            || requested.Equals(listener.Address);
    }

    /// <summary>
    /// Kill the llama server process best-effort and wait for it to exit, so a failed launch never
    /// leaves a stranded process holding the GPU and the port. Logged-and-swallowed: there may be
    /// nothing to kill, or the process may already be gone.
    /// </summary>
    internal static void TerminateProcessTree(Process process, TimeSpan wait)
    {
        try
        {
            if (process.HasExited) return;
            process.Kill(entireProcessTree: true);
            // WaitForExit takes whole milliseconds, so the timeout is truncated toward zero; a
            // timeout of zero checks once and does not block. The process is only logged here and
            // not killed again, because the caller decides what to do with a stuck server.
            if (!process.WaitForExit((int)wait.TotalMilliseconds))
            {
                Log.Warn($"timed out waiting for llama server process {process.Id} to exit after kill");
            }
        }
        catch (Exception ex)
        {
            Log.Warn(ex, "best-effort server kill failed");
        }
    }
}
