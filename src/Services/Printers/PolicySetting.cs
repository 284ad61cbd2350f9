namespace AppDashboard.Services.Printers;

using System.Linq;
using AppDashboard.Services.Troubleshooting;

/// <summary>
/// One point-and-print registry value: its name, key, configured value, what Windows assumes
/// when it is absent, and the sentence the shop owner reads about it.
/// </summary>
public sealed record PolicySetting(string Name, string Key, int? Value, int? DefaultWhenAbsent, PolicyEffect Effect, string Meaning)
{
    /// <summary>
    /// The value that is in effect: the configured one, or what Windows assumes when nothing
    /// was ever written.
    /// </summary>
    public int? Effective => Value ?? DefaultWhenAbsent;

    /// <summary>
    /// Key and Name go straight into the command line, with only Key wrapped in quotes. A Name
    /// containing a space would split the argument.
    /// </summary>
    public string ReadCommand => $"reg query \"{Key}\" /v {Name}";

    /// <summary>
    /// /t REG_DWORD matches the int-typed values, and /f overwrites an existing value without the
    /// confirmation prompt.
    /// </summary>
    public string SetCommand(int value) => $"reg add \"{Key}\" /v {Name} /t REG_DWORD /d {value} /f";

    /// <summary>
    /// /f skips the confirmation prompt. reg delete reports an error if the value is already
    /// absent.
    /// </summary>
    public string ClearCommand => $"reg delete \"{Key}\" /v {Name} /f";
}

/// <summary>
/// The raw answer to "what is configured here". A value that is not present is null, which is
/// a different statement from a value present as 0.
///
/// <para><see cref="ReadFailed"/> exists so that a PC where Concierge was refused the read is
/// not reported as one where nobody restricted anything.</para>
/// </summary>
public sealed record PointAndPrintRawValues
{
    /// <summary>
    /// Every value is nullable so that "never written" (null) stays distinct from a written 0. For
    /// RestrictDriverInstallationToAdministrators, null and 0 mean opposite things.
    /// </summary>
    public int? RestrictDriverInstallationToAdministrators { get; init; }
    public int? NoWarningNoElevationOnInstall { get; init; }
    public int? UpdatePromptSettings { get; init; }
    public int? Restricted { get; init; }
    public int? TrustedServers { get; init; }
    /// <summary>
    /// ServerList is the only string here. It is left as read, with no splitting into individual
    /// names.
    /// </summary>
    public string? ServerList { get; init; }
    public int? InForest { get; init; }
    public int? PackagePointAndPrintOnly { get; init; }
    public int? PackagePointAndPrintServerList { get; init; }
    public int? CopyFilesPolicy { get; init; }
    public int? RpcAuthnLevelPrivacyEnabled { get; init; }

    /// <summary>Whether the PointAndPrint key existed at all, as distinct from holding nothing.</summary>
    public bool PointAndPrintKeyExists { get; init; }

    /// <summary>
    /// Concierge was refused the read, so the values above are not "unset" but "unknown".
    /// </summary>
    public bool ReadFailed { get; init; }
}
