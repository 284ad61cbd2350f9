using Microsoft.Win32;

namespace AppDashboard.Services.Printers;
/// <summary>
/// What this PC's own printer-sharing rules are set to.
/// </summary>
/// <remarks>
/// <para>
/// This is read out of HKEY_LOCAL_MACHINE and nothing else. Do not add a HKEY_CURRENT_USER
/// value to it: every value that decides what is allowed is machine-wide on purpose, so one
/// account cannot arrange for another account on the same PC to be weaker. A per-user value
/// that quietly appeared here would either be ignored by Windows or, worse, accepted by an
/// older Windows this PC talks to - which is the whole problem this troubleshooter is about.
/// </para>
/// <para>
/// The NoWarningNoElevationOnInstall value is HKLM ONLY. Windows 10 version 1607 and later
/// ignore a value held under HKEY_CURRENT_USER, so a setting found only there has no effect
/// on this PC.
/// </para>
/// </remarks>
public sealed record PointAndPrintPolicy(
    IReadOnlyList<PolicySetting> Settings,
    string? TrustedServerList,
    bool PointAndPrintKeyExists,
    bool ReadFailed)
{
    /// <summary>Registry locations, written out once so the advice below names them in full.</summary>
    public static class Keys
    {
        public const string PointAndPrint = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PointAndPrint";
        public const string Printers = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers";
        public const string PackagePointAndPrint = @"SOFTWARE\Policies\Microsoft\Windows NT\Printers\PackagePointAndPrint";
        public const string PrintControl = @"System\CurrentControlSet\Control\Print";

        /// <summary>
        /// Used in the advice text so that a user is shown the full hive path, not the relative one
        /// that OpenSubKey takes.
        /// </summary>
        public static string Display(string key) => @"HKEY_LOCAL_MACHINE\" + key;
    }

    /// <summary>Value names, for callers that would otherwise retype them.</summary>
    public static class Names
    {
        public const string RestrictDriverInstallationToAdministrators = "RestrictDriverInstallationToAdministrators";
        public const string NoWarningNoElevationOnInstall = "NoWarningNoElevationOnInstall";
        public const string UpdatePromptSettings = "UpdatePromptSettings";
        public const string Restricted = "Restricted";
        public const string TrustedServers = "TrustedServers";
        public const string InForest = "InForest";
        public const string PackagePointAndPrintOnly = "PackagePointAndPrintOnly";
        public const string PackagePointAndPrintServerList = "PackagePointAndPrintServerList";
        public const string CopyFilesPolicy = "CopyFilesPolicy";
        public const string RpcAuthnLevelPrivacyEnabled = "RpcAuthnLevelPrivacyEnabled";
    }

    /// <summary>The main switch. When this is what stops a PC installing a shared printer's driver, it is the one KB5005652 turned on.</summary>
    public PolicySetting DriverInstall => Settings.First(s => s.Name == Names.RestrictDriverInstallationToAdministrators);

    /// <summary>The RPC fix. It is an opt-out, and turning it off defeats it.</summary>
    public PolicySetting RpcPrivacy => Settings.First(s => s.Name == Names.RpcAuthnLevelPrivacyEnabled);

    /// <summary>True when this PC is holding back printer driver installs for non-administrators.</summary>
    public bool DriverInstallRestricted => DriverInstall.Effective != 0;

    /// <summary>True when whatever is stopping it is something Windows would do on its own when no policy is set at all.</summary>
    public bool RestrictionIsWindowsDefault => DriverInstall.Value is null;

    /// <summary>The settings that switch off a protection the 2021 updates brought in.</summary>
    public IReadOnlyList<PolicySetting> Weakened => Settings.Where(s => s.Effect == PolicyEffect.Weakened).ToList();

    /// <summary>The settings that refuse a driver outright.</summary>
    public IReadOnlyList<PolicySetting> Blocking => Settings.Where(s => s.Effect == PolicyEffect.Blocking).ToList();

    /// <summary>Reads the rules. Never throws, and leaves the HKEY_CURRENT_USER hive untouched.</summary>
    public static PointAndPrintPolicy Read()
    {
        // Shared by ref across the four Open calls. One key that could not be opened marks the
        // whole reading as failed, even when the other keys read fine.
        var failed = false;
        try
        {
            // The 64-bit view is asked for explicitly so that a 32-bit build of this app is not
            // redirected to the WOW6432Node copy of SOFTWARE, where these policy values would not
            // be found.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            // Each Open catches its own error and only sets failed, so one unreadable key still
            // lets the others be read. A null key then gives null for every value read from it.
            using var point = Open(hklm, Keys.PointAndPrint, ref failed);
            using var printers = Open(hklm, Keys.Printers, ref failed);
            using var package = Open(hklm, Keys.PackagePointAndPrint, ref failed);
            using var print = Open(hklm, Keys.PrintControl, ref failed);

            return Build(new PointAndPrintRawValues
            {
                PointAndPrintKeyExists = point is not null,

                RestrictDriverInstallationToAdministrators = Dword(point, Names.RestrictDriverInstallationToAdministrators),
                NoWarningNoElevationOnInstall = Dword(point, Names.NoWarningNoElevationOnInstall),
                UpdatePromptSettings = Dword(point, Names.UpdatePromptSettings),
                Restricted = Dword(point, Names.Restricted),
                TrustedServers = Dword(point, Names.TrustedServers),
                ServerList = Text(point, "ServerList"),
                InForest = Dword(point, Names.InForest),
                PackagePointAndPrintOnly = Dword(package, Names.PackagePointAndPrintOnly),
                PackagePointAndPrintServerList = Dword(package, Names.PackagePointAndPrintServerList),
                CopyFilesPolicy = Dword(printers, Names.CopyFilesPolicy),
                RpcAuthnLevelPrivacyEnabled = Dword(print, Names.RpcAuthnLevelPrivacyEnabled),

                ReadFailed = failed
            });
        }
        catch (Exception ex)
        {
            // The whole hive could not even be opened. Say so rather than returning a
            // self-consistent set of blanks that looks like a healthy, unconfigured PC.
            Logger.Warn($"Could not read the Point-and-Print policy: {ex.Message}", "PointAndPrint");
            // Every value is null here, which would otherwise read as "not set" throughout.
            // ReadFailed is what makes the troubleshooter stop before treating those blanks as
            // settings.
            return Build(new PointAndPrintRawValues { ReadFailed = true });
        }
    }

    private static RegistryKey? Open(RegistryKey hklm, string path, ref bool failed)
    {
        // Opens read-only. A missing key gives null, which Dword and Text treat the same as a
        // missing value.
        try { return hklm.OpenSubKey(path); }
        catch (Exception ex)
        {
            // A key that is simply absent throws nothing (OpenSubKey returns null). A key
            // that cannot be OPENED at all is different, and is recorded here.
            Logger.Warn($"Could not open {Keys.Display(path)}: {ex.Message}", "PointAndPrint");
            failed = true;
            return null;
        }
    }

    /// <summary>
    /// Reads a REG_DWORD. Anything that cannot be read as a number, or an error, comes back
    /// as null and is thereafter reported as NOT SET.
    /// </summary>
    private static int? Dword(RegistryKey? key, string name)
    {
        try
        {
            // A null key gives a null raw value, so an absent key and an absent value both come
            // back as NOT SET.
            var raw = key?.GetValue(name);
            return raw switch
            {
                int i => i,
                uint u => unchecked((int)u),
                long l => unchecked((int)l),
                string s when int.TryParse(s.Trim(), out var i) => i,
                _ => null
            };
        }
        catch { return null; }
    }

    private static string? Text(RegistryKey? key, string name)
    {
        try
        {
            var raw = key?.GetValue(name) as string;
            // Whitespace-only text becomes null, so an entry that holds only spaces is reported as
            // an empty approved list.
            return string.IsNullOrWhiteSpace(raw) ? null : raw.Trim();
        }
        catch { return null; }
    }

    /// <summary>Turns raw readings into the plain-language record, with no I/O. A null reading is NOT set.</summary>
    public static PointAndPrintPolicy Build(PointAndPrintRawValues raw) => new(
        new List<PolicySetting>
        {
            DriverInstallSetting(raw.RestrictDriverInstallationToAdministrators),
            NoWarningSetting(raw.NoWarningNoElevationOnInstall),
            UpdatePromptSetting(raw.UpdatePromptSettings),
            RestrictedSetting(raw.Restricted),
            TrustedServersSetting(raw.TrustedServers, raw.ServerList),
            InForestSetting(raw.InForest),
            PackageOnlySetting(raw.PackagePointAndPrintOnly),
            PackageServerListSetting(raw.PackagePointAndPrintServerList),
            CopyFilesSetting(raw.CopyFilesPolicy),
            RpcPrivacySetting(raw.RpcAuthnLevelPrivacyEnabled)
        },
        raw.ServerList,
        raw.PointAndPrintKeyExists,
        raw.ReadFailed);

    private static PolicySetting DriverInstallSetting(int? v) => new(
        Names.RestrictDriverInstallationToAdministrators,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 1,
        Effect: v == 0 ? PolicyEffect.Weakened : PolicyEffect.Protected,
        Meaning: v switch
        {
            0 => "Turned off. Anyone signed in here can install a printer driver from another PC, which is what the 2021 updates were issued to stop.",
            null => "Not set. Since the August 2021 Windows update that means the same as On: only an administrator can install a printer driver from another PC.",
            _ => "On. Only an administrator can install a printer driver from another PC."
        });

    private static PolicySetting NoWarningSetting(int? v) => new(
        Names.NoWarningNoElevationOnInstall,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Protected : PolicyEffect.Weakened,
        Meaning: v is null or 0
            ? "Not set, so Windows warns and asks for an administrator before it installs a driver from another PC."
            : "Set, so Windows installs a driver from another PC with no warning and no administrator prompt. Paired with the setting above turned off, this is the exact combination PrintNightmare was exploited through.");

    private static PolicySetting UpdatePromptSetting(int? v) => new(
        Names.UpdatePromptSettings,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Protected : PolicyEffect.Weakened,
        Meaning: v is null or 0
            ? "Not set, so Windows warns and asks for an administrator before it updates a driver from another PC."
            : $"Set to {v}, so Windows updates a driver from another PC with no warning and no " +
              "administrator prompt.");

    private static PolicySetting RestrictedSetting(int? v) => new(
        Names.Restricted,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: PolicyEffect.Inert,
        Meaning: v is null or 0
            ? "Not set. The Point and Print Restrictions policy is not switched on here."
            : "On. The Point and Print Restrictions policy is switched on, so the server and " +
              "warning settings beside it are the ones Windows follows.");

    private static PolicySetting TrustedServersSetting(int? v, string? list) => new(
        Names.TrustedServers,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Inert : PolicyEffect.Blocking,
        Meaning: v is null or 0
            ? "Not set. This PC will connect to a shared printer on any PC it can reach."
            : "On. This PC will only connect to printers shared from " +
              (string.IsNullOrWhiteSpace(list)
                  ? "an approved server list that is currently empty, so every share is refused."
                  : list + "."));

    private static PolicySetting InForestSetting(int? v) => new(
        Names.InForest,
        Keys.Display(Keys.PointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Inert : PolicyEffect.Blocking,
        Meaning: v is null or 0
            ? "Not set. The PC sharing the printer does not have to be in a Windows domain."
            : "On. This PC will only connect to printers shared from PCs in the same Windows domain, " +
              "so a printer shared from an ordinary workgroup PC is refused.");

    private static PolicySetting PackageOnlySetting(int? v) => new(
        Names.PackagePointAndPrintOnly,
        Keys.Display(Keys.PackagePointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Inert : PolicyEffect.Blocking,
        Meaning: v is null or 0
            ? "Not set. This PC will accept either kind of printer driver from another PC."
            : "On. This PC only accepts a package-aware printer driver, so an older driver " +
              "on the PC sharing the printer is refused.");

    private static PolicySetting PackageServerListSetting(int? v) => new(
        Names.PackagePointAndPrintServerList,
        Keys.Display(Keys.PackagePointAndPrint),
        v,
        DefaultWhenAbsent: 0,
        Effect: v is null or 0 ? PolicyEffect.Inert : PolicyEffect.Blocking,
        Meaning: v is null or 0
            ? "Not set. Package drivers may come from any PC this one can reach."
            : "On. Package drivers are only accepted from the servers on this PC's approved list, " +
              "held under the ListofServers key.");

    private static PolicySetting CopyFilesSetting(int? v) => new(
        Names.CopyFilesPolicy,
        Keys.Display(Keys.Printers),
        v,
        DefaultWhenAbsent: null,
        Effect: v switch { 1 => PolicyEffect.Protected, null => PolicyEffect.Unstated, _ => PolicyEffect.Inert },
        Meaning: v switch
        {
            1 => "Set to 1. The extra files a printer driver asks Windows to copy are limited to " +
                 "the ones Microsoft ships.",
            null => "Not set on this PC. Concierge reports this one as it is stored and " +
                    "does not state what Windows falls back to.",
            _ => $"Set to {v}."
        });

    private static PolicySetting RpcPrivacySetting(int? v) => new(
        Names.RpcAuthnLevelPrivacyEnabled,
        Keys.Display(Keys.PrintControl),
        v,
        DefaultWhenAbsent: 1,
        Effect: v == 0 ? PolicyEffect.Weakened : PolicyEffect.Protected,
        Meaning: v switch
        {
            0 => "Turned off. This PC no longer insists on an encrypted connection to the PC " +
                 "sharing the printer. This is the 0x0000011b workaround, and it gives up the " +
                 "protection on this PC instead of updating the one that is behind.",
            null => "Not set. Since the 2021 Windows updates that means the same as On: this PC insists on an " +
                    "encrypted connection to the PC sharing the printer.",
            _ => "On. This PC insists on an encrypted connection to the PC sharing the printer."
        });
}
