using AppDashboard.Services.Printers;

namespace AppDashboard.Services.Troubleshooting
{
    /// <summary>
    /// What a fix asks the user, and how such an answer is checked before it is
    /// accepted.
    /// </summary>
    public enum FixInputKind
    {
        Ip,
        None,
    }


    public sealed record FixInput(string Prompt, string Placeholder, FixInputKind Kind,
                                  string PlaceholderLabel = "Current address:")
    {
        /// <summary>Whether there is something to seed the box with.</summary>
        public bool HasPlaceholder => !string.IsNullOrWhiteSpace(Placeholder);

        /// <summary>
        /// Kind None never validates, so a prompt of that kind cannot accept any answer.
        /// </summary>
        public bool IsValid(string value) => Kind switch
        {
            FixInputKind.Ip => PrinterOps.IsValidIp(value),
            _ => false,
        };
    }
}
