using AppDashboard.Services.Platform;

namespace AppDashboard.Services.Printers
{
    /// <summary>
    /// Finds the network address behind a Web Services for Devices (WSD) printer.
    ///
    /// A WSD queue is registered against a <c>WSD-</c> port whose name is a uuid, with no address in it.
    /// The address is held in the print queue's PnP device record, <c>DEVPKEY_Device_LocationInfo</c>,
    /// which the printer's own name finds. Read-only.
    /// </summary>
    public static class WsdPrinter
    {
        /// <summary>
        /// A null port name gives false rather than throwing.
        /// </summary>
        public static bool IsWsdPort(string portName) =>
            (portName ?? "").StartsWith("WSD-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// The host out of the location record of the print queue named <paramref name="printerName"/>.
        /// Null unless such a queue exists and its record holds a valid address.
        /// </summary>
        public static string GuessDeviceAddress(string printerName)
        {
            if (string.IsNullOrWhiteSpace(printerName)) return null;

            // Errors inside the script are swallowed, so a missing cmdlet or queue gives empty
            // output, and null below, rather than a failed run. The call is capped at 20 seconds.
            var r = ProcessRunner.PowerShell(
                "try { Get-PnpDevice -Class PrintQueue -ErrorAction SilentlyContinue | Where-Object { $_.FriendlyName -eq "
                + ProcessRunner.Quote(printerName) + " } | ForEach-Object { try { (Get-PnpDeviceProperty -InstanceId $_.InstanceId"
                + " -KeyName 'DEVPKEY_Device_LocationInfo' -ErrorAction SilentlyContinue).Data } catch { } } } catch { }",
                20000);
            if (!r.Ok) return null;

            // Several queues can share a friendly name, and each prints its own line. The first
            // line holding a usable address wins, and blank pieces from the line-break split come
            // back null.
            foreach (var location in r.StdOut.Split('\n', '\r'))
            {
                var host = HostFromLocation(location.Trim());
                if (host != null) return host;
            }
            return null;
        }

        /// <summary>
        /// Only an absolute URL whose host is a valid IP address, written as such in the text, is treated
        /// as a device address. LocationInfo also carries a model string or "Not Available" where nothing
        /// is known, and each of those comes back null rather than be used as an address.
        /// </summary>
        internal static string HostFromLocation(string location)
        {
            if (string.IsNullOrWhiteSpace(location)) return null;
            var text = location.Trim();

            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri)) return null;

            var host = uri.Host;
            if (!PrinterOps.IsValidIp(host)) return null;
            if (!text.Contains(host, StringComparison.Ordinal)) return null;

            return host;
        }
    }
}
