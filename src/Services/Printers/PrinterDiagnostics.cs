using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using AppDashboard.Services.Platform;

namespace AppDashboard.Services.Printers
{
    /// <summary>
    /// One Windows print error code, what usually causes it, and the next thing to do about it.
    /// </summary>
    public sealed record PrintErrorCode
    {
        public uint Code { get; init; }
        public string Cause { get; init; }
        public string NextStep { get; init; }

        public PrintErrorCode(uint Code, string Cause, string NextStep)
        {
            this.Code = Code;
            this.Cause = Cause;
            this.NextStep = NextStep;
        }

        /// <summary>
        /// Always eight lowercase hex digits, so 1003 shows as 0x000003eb and Label gives
        /// "0x000003eb (1003)".
        /// </summary>
        public string Hex => "0x" + Code.ToString("x8");
        public string Label => Hex + " (" + Code + ")";

        /// <summary>One line, phrased so it can be said aloud, typed, or pasted into a chat.</summary>
        public string AsStep => Label + ": " + Cause + " " + NextStep;

        public void Deconstruct(out uint Code, out string Cause, out string NextStep)
        {
            Code = this.Code;
            Cause = this.Cause;
            NextStep = this.NextStep;
        }
    }

    public static class PrintErrorCatalog
    {
        /// <summary>
        /// The print error codes this app can explain, each with its usual cause and next step.
        /// </summary>
        public static IReadOnlyList<PrintErrorCode> All { get; } = new[]
        {
            new PrintErrorCode(1801,
                "Windows could not finish adding the connection. The dialog blames the printer name, and sometimes that is right, "
                + "but at a site sharing a USB printer it is usually the driver install being refused behind the scenes.",
                "Check the share name and that the sharing PC answers. If both are fine, treat it as 0x000003eb."),

            new PrintErrorCode(1003,
                "Windows began copying the printer's driver from the sharing PC and was not allowed to finish. "
                + "Since the August 2021 updates, installing a driver that way needs administrator rights, "
                + "and a pharmacy tech signed in normally does not have them.",
                "Have an administrator install this printer's driver on this PC first, then connect to the share "
                + "as the person who will use it."),

            new PrintErrorCode(283,
                "This PC insists on an encrypted connection to the PC sharing the printer, and that PC is not holding up its end. "
                + "The machine that is behind is the one sharing the printer, not this one.",
                "Install the pending Windows updates on the sharing PC and restart it. "
                + "Turning off RpcAuthnLevelPrivacyEnabled on this PC also clears the error, and it does so by giving up "
                + "the protection instead of fixing anything."),

            new PrintErrorCode(3019,
                "The PC sharing the printer has no driver this PC can use. The usual cause is a 64-bit machine asking a share that only carries the 32-bit driver.",
                "Add the matching driver on the sharing PC, or install the printer's driver on this PC from the "
                + "manufacturer's download and then connect."),

            new PrintErrorCode(126,
                "A file this printer's driver needs is missing on this PC, which is what a half-finished driver install leaves behind.",
                "Remove the printer and its driver on this PC, install the driver fresh from the manufacturer's package, "
                + "then connect to the share again."),

            new PrintErrorCode(5,
                "This PC will not let the person signed in install a printer driver. "
                + "This is the August 2021 restriction doing exactly what it was shipped to do.",
                "Have an administrator install the driver on this PC first, then connect as the person who will use it. "
                + "Do not turn the restriction off to get past this."),
        };

        /// <summary>
        /// Looks a code up as it was typed: in decimal (1003) or in hex with or without its prefix
        /// (0x000003eb). Null means this code is not on the list.
        /// </summary>
        public static PrintErrorCode Find(string typed)
        {
            if (string.IsNullOrWhiteSpace(typed)) return null;

            // Surrounding punctuation is stripped so a code copied with its brackets or a trailing
            // full stop, such as "(0x000003eb).", still parses.
            var s = typed.Trim().Trim('(', ')', '[', ']', '{', '}', '#', ':', ';', ',', '.', '"', '\'').Trim();
            var prefixed = s.StartsWith("0x", StringComparison.OrdinalIgnoreCase);
            // Once "0x" is seen the decimal fallback is closed off, so "0x1801" is read only as
            // hex 6145 and is not found.
            if (prefixed) s = s[2..];

            // A bare run of digits is tried as hex first and then as decimal, so "1801" still finds 1801.
            if (s.Length == 0 || s.Length > 8 || !s.All(Uri.IsHexDigit)) return null;

            // Eight hex digits at most always fit a uint, so this parse cannot overflow. A hex
            // reading wins over a decimal one: "3eb" finds 1003, and a bare "5" finds 5 either
            // way.
            if (uint.TryParse(s, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var asHex))
            {
                var hit = All.FirstOrDefault(e => e.Code == asHex);
                if (hit != null) return hit;
            }
            if (prefixed) return null;

            // At most eight decimal digits also fit a uint. "1801" gets here only because hex
            // 0x1801 is not on the list.
            return uint.TryParse(s, out var asDecimal) ? All.FirstOrDefault(e => e.Code == asDecimal) : null;
        }

        /// <summary>
        /// Finds the first 0x-prefixed code quoted anywhere inside pasted text that is on the list, so a
        /// whole dialog can be handed over.
        /// </summary>
        public static PrintErrorCode Explain(string errorText)
        {
            if (string.IsNullOrWhiteSpace(errorText)) return null;

            // Each "0x" in the text is tried in turn. A code that is not on the list moves the
            // search past that prefix rather than ending it.
            for (var at = errorText.IndexOf("0x", StringComparison.OrdinalIgnoreCase);
                 at >= 0;
                 at = errorText.IndexOf("0x", at + 2, StringComparison.OrdinalIgnoreCase))
            {
                // Takes at most eight hex digits after the prefix, so a longer run is cut to its
                // first eight rather than rejected. A bare "0x" with no digits after it is
                // skipped.
                var end = at + 2;
                while (end < errorText.Length && end - at - 2 < 8 && Uri.IsHexDigit(errorText[end])) end++;
                if (end != at + 2)
                {
                    // The slice keeps its prefix, so Find reads it as hex only.
                    var code = Find(errorText[at..end]);
                    if (code != null) return code;
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Counts the print system as its own finding, ahead of every printer.
    ///
    /// A stopped spooler says every printer on the box has a problem. Seeing twelve of those would read
    /// as "twelve printers are wrong", when in fact nothing on this PC can print at all and one service
    /// needs restarting. One root cause gets one line.
    ///
    /// All read-only: the service control manager answers without the spooler's help, so this works
    /// precisely when everything else cannot.
    /// </summary>
    public static class PrintSystem
    {
        public const string ServiceName = "Spooler";

        public static SpoolerState Read()
        {
            try
            {
                using var spooler = new System.ServiceProcess.ServiceController(ServiceName);
                var status = spooler.Status;

                // Disabled means it cannot simply be started, so it must win over "not running".
                if (spooler.StartType == System.ServiceProcess.ServiceStartMode.Disabled
                    && status != System.ServiceProcess.ServiceControllerStatus.Running)
                    return SpoolerState.Disabled;

                return status == System.ServiceProcess.ServiceControllerStatus.Running
                    ? SpoolerState.Running
                    : SpoolerState.NotRunning;
            }
            catch
            {
                // Reading a service's status needs privilege on some boxes, and a box without one at all
                // must not be reported as a stopped print system.
                return SpoolerState.Unknown;
            }
        }

        public static PrinterFinding Diagnose() => Diagnose(Read());

        /// <summary>
        /// Only a stopped or disabled spooler becomes a finding. Running and Unknown both give
        /// null, so a status that could not be read adds no line.
        /// </summary>
        internal static PrinterFinding Diagnose(SpoolerState state) => state switch
        {
            SpoolerState.NotRunning => new PrinterFinding(
                "Windows print system", PrinterState.Error,
                "The Windows print system is stopped, so nothing on this PC can print.",
                "Print Spooler service", null)
            { IsPrintSystem = true, ShortLabel = "Stopped" },

            SpoolerState.Disabled => new PrinterFinding(
                "Windows print system", PrinterState.Error,
                "The Windows print system is turned off in Windows, so nothing on this PC can print and it will not start on its own.",
                "Print Spooler service", null)
            { IsPrintSystem = true, ShortLabel = "Turned off" },

            _ => null
        };
    }

    /// <summary>
    /// What a .prs file says about the printer behind it, read without knowing which vendor wrote it.
    /// </summary>
    public sealed record PrsPrinter
    {
        public string SourceFile { get; init; }

        /// <summary>The port label, taken from the file name.</summary>
        public string PortLabel { get; init; }

        /// <summary>The model string at its fixed offset in the file.</summary>
        public string Model { get; init; }

        /// <summary>The first UNC path in the head of the file, when there is one.</summary>
        public string Unc { get; init; }

        /// <summary>The dotted-quad address from the UNC host or, failing that, from the head of the file.</summary>
        public string Ip { get; init; }

        public PrinterConnectionKind Kind { get; init; }

        public PrsPrinter(string SourceFile, string PortLabel, string Model, string Unc, string Ip, PrinterConnectionKind Kind)
        {
            this.SourceFile = SourceFile;
            this.PortLabel = PortLabel;
            this.Model = Model;
            this.Unc = Unc;
            this.Ip = Ip;
            this.Kind = Kind;
        }

        /// <summary>
        /// True when the file name ends in a lowercase letter, the mark of a suffixed copy of another file.
        /// A bare "Label" or "Report" is the port's own file, not a copy.
        /// </summary>
        public bool IsSuffixCopy => Regex.IsMatch(Path.GetFileNameWithoutExtension(SourceFile), @"^(?!(?i:Label|Report)$).*[a-z]$");

        public void Deconstruct(out string SourceFile, out string PortLabel, out string Model, out string Unc, out string Ip, out PrinterConnectionKind Kind)
        {
            SourceFile = this.SourceFile;
            PortLabel = this.PortLabel;
            Model = this.Model;
            Unc = this.Unc;
            Ip = this.Ip;
            Kind = this.Kind;
        }
    }

    /// <summary>
    /// Reads a .prs and says what it says, without guessing its vendor first.
    /// </summary>
    public static class PrsReader
    {
        // The model string starts at this offset.
        private const int ModelOffset = 32;

        // Only the head of the file is searched for a UNC path or an address.
        private const int HeadScan = 256;

        public static PrsPrinter Parse(string path)
        {
            // Any read failure, such as a missing or locked file, gives null instead of an
            // exception, so callers must allow for null.
            try { return FromBytes(Path.GetFileName(path), File.ReadAllBytes(path)); }
            catch { return null; }
        }

        /// <summary>
        /// Classifies by connection type: a UNC path first (by address or by host name), then a bare dotted
        /// quad, and only then decides from the model string whether a device is named at all.
        /// </summary>
        public static PrsPrinter FromBytes(string sourceFile, byte[] bytes)
        {
            // The model is read straight from the bytes, apart from the head scan. A file of 32
            // bytes or fewer yields an empty model.
            var model = ReadZString(bytes, ModelOffset);
            // Latin1 maps each byte to exactly one char, so any bytes decode and text positions
            // equal byte positions. Nothing past byte 256 is searched.
            var head = System.Text.Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, HeadScan));

            var unc = FirstUnc(head);
            string ip = null;
            PrinterConnectionKind kind;

            // The order decides the kind. A UNC path wins even when a bare address appears earlier
            // in the head, and the model string is consulted only when neither is present;
            // "winspool" in any case counts as no device.
            if (unc != null)
            {
                var host = UncHost(unc);
                if (IpRx.IsMatch(host)) { ip = host; kind = PrinterConnectionKind.UncIp; }
                else kind = PrinterConnectionKind.UncHost;
            }
            else if ((ip = FirstIp(head)) != null)
                kind = PrinterConnectionKind.TcpIp;
            else if (string.IsNullOrWhiteSpace(model) || NonDeviceNames.Contains(model))
                kind = PrinterConnectionKind.DefaultOrUnspecified;
            else
                kind = PrinterConnectionKind.Local;

            return new PrsPrinter(sourceFile, PortLabel(sourceFile), model, unc, ip, kind);
        }

        private static string ReadZString(byte[] bytes, int offset)
        {
            // An offset past the end gives an empty model rather than an index error.
            if (offset >= bytes.Length) return "";
            var sb = new StringBuilder();

            for (var i = offset; i < bytes.Length; i++)
            {
                var b = bytes[i];

                // Printable ASCII only; anything else ends the string.
                if (b < 32 || b > 126) break;
                sb.Append((char)b);
            }

            // Trimming drops padding spaces, so a model made only of spaces ends up empty and is
            // classified as unspecified.
            return sb.ToString().Trim();
        }

        /// <summary>
        /// The share part excludes control bytes, bytes 0x7f and above, and backslashes. A match
        /// therefore ends at the first NUL or the next backslash and holds only \\host\share.
        /// </summary>
        private static readonly Regex UncRx = new Regex(@"\\\\[A-Za-z0-9._$ -]+\\[^\x00-\x1f\x7f-\xff\\]+", RegexOptions.Compiled);
        private static readonly Regex IpRx = new Regex(@"\b\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3}\b", RegexOptions.Compiled);
        private static readonly Regex LabelRx = new Regex(@"^(Label|Report)(.*)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly HashSet<string> NonDeviceNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "winspool" };

        private static string FirstUnc(string text)
        {
            var m = UncRx.Match(text);
            // Spaces are allowed in the share name, so trailing spaces picked up before a
            // terminator are removed.
            return m.Success ? m.Value.TrimEnd() : null;
        }

        private static string FirstIp(string text)
        {
            foreach (Match m in IpRx.Matches(text))
            {
                var quad = m.Value;
                if (quad.Split('.').All(o => byte.TryParse(o, out _))) return quad;
            }
            return null;
        }

        private static string UncHost(string unc)
        {
            // "\\host\share" becomes "host\share" and then "host". The pattern requires at least
            // one host character, so the index found is never zero.
            var trimmed = unc.TrimStart('\\');
            var sep = trimmed.IndexOf('\\');
            return sep > 0 ? trimmed.Substring(0, sep) : trimmed;
        }

        private static string PortLabel(string sourceFile)
        {
            var name = Path.GetFileNameWithoutExtension(sourceFile);
            var m = LabelRx.Match(name);
            // "Label2" becomes "Label 2" and "ReportA" becomes "Report A", keeping the file name's
            // case. A bare "label" is trimmed back to "label", and any other name is returned
            // unchanged.
            return m.Success ? (m.Groups[1].Value + " " + m.Groups[2].Value).Trim() : name;
        }
    }
}
