namespace AppDashboard.Services.Platform
{
    /// <summary>
    /// Asks the machine, in one round trip, which of a list of Windows commands are actually present.
    /// </summary>
    public static class CommandSurface
    {
        private const int TimeoutMs = 30000;

        /// <summary>
        /// <paramref name="specs"/> are either a bare command name (<c>Get-PrinterDriver</c>) or a command
        /// plus a parameter (<c>Get-ScheduledTask:TaskPath</c>), because a command that exists is not
        /// enough when the script passes a parameter the installed build does not expose.
        /// Returns the commands missing from this machine.
        /// </summary>
        public static IReadOnlyList<string> Missing(params string[] specs)
        {
            if (specs.Length == 0) return Array.Empty<string>();

            var list = string.Join(",", specs.Select(ProcessRunner.Quote));

            var r = ProcessRunner.PowerShell(
                $"@({list}) | ForEach-Object {{ $n,$p = $_ -split ':'; $c = Get-Command $n -ErrorAction SilentlyContinue; "
                + "if (-not $c) { \"MISSING:$_\" } elseif ($p -and -not $c.Parameters.ContainsKey($p)) { \"MISSING:$_\" } }",
                TimeoutMs);

            if (!r.Ok)
            {
                Logger.Warn($"Could not check the command surface: {r.Message}", nameof(CommandSurface));
                return Array.Empty<string>();
            }

            return r.StdOut.Split('\n', '\r')
                .Select(s => s.Trim())
                .Where(s => s.StartsWith("MISSING:", StringComparison.Ordinal))
                .Select(s => s["MISSING:".Length..])
                .Where(s => s.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The one line a technician reads when a step is skipped for this reason, or null when nothing
        /// is missing and there is nothing to say. It names the missing commands rather than only saying
        /// "unavailable".
        /// </summary>
        public static string Explain(string whatFor, params string[] specs)
        {
            var missing = Missing(specs);
            if (missing.Count == 0) return null;

            return $"This PC's Windows is missing the command(s) needed to {whatFor} "
                + $"({string.Join(", ", missing)}). It will have to be done by hand.";
        }
    }
}
