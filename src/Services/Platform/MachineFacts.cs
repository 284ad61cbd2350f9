/*
 * Gathers a snapshot of the local Windows machine from WMI queries, a file check and registry
 * probes, and derives judgments from it such as uptime, pending reboot and a guessed role based on
 * the H drive and the database services. Read builds a fresh snapshot. Current caches the first
 * one under Gate, Refresh replaces it, and KickRead runs Refresh on a background task with only
 * one in flight and at most one per 30 seconds. Each area reader catches its own exceptions and
 * logs a warning, so a failed query leaves defaults or empty lists instead of failing the whole
 * read. Drive readiness is probed in parallel against a deadline because a mapped drive whose
 * server is gone can stall.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using Microsoft.Win32;

namespace AppDashboard.Services.Platform;

public sealed record MachineFacts(
    string MachineName,
    bool IsDomainJoined,
    string? DomainName,
    bool IsServerSku,
    string OsCaption,
    string OsVersion,
    DateTime? LastBootUtc,
    IReadOnlyList<DriveFact> Drives,
    IReadOnlyList<AdapterFact> Adapters,
    IReadOnlyList<ServiceFact> DatabaseEngines,
    IReadOnlyList<string> RebootPendingReasons)
{
    /// <summary>
    /// Computed against the clock on every access, so it grows between reads; null when the boot
    /// time could not be read.
    /// </summary>
    public TimeSpan? Uptime => LastBootUtc is { } b ? DateTime.UtcNow - b : null;

    public bool RebootPending => RebootPendingReasons.Count > 0;

    /// <summary>
    /// DeviceID values look like "H:", so this matches the H drive whatever its case.
    /// </summary>
    public DriveFact? PharmacyDrive =>
        Drives.FirstOrDefault(d => d.Letter.StartsWith("H", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A drive counts as not ready if its probe returned false, threw, or did not finish within
    /// ReadyDeadlineMs.
    /// </summary>
    public IReadOnlyList<DriveFact> DisconnectedNetworkDrives =>
        Drives.Where(d => d.IsNetwork && !d.Ready).ToList();

    public bool HasLocalDatabaseEngine => DatabaseEngines.Count > 0;

    public CrxRoleGuess CrxRole
    {
        get
        {
            // The branches are checked in order: no H drive gives Unknown when a database service
            // exists and NotCrx otherwise; a network H gives Workstation; a local H with a
            // database service gives Host; anything else gives Unknown.
            var h = PharmacyDrive;
            if (h is null)
                return HasLocalDatabaseEngine ? CrxRoleGuess.Unknown : CrxRoleGuess.NotCrx;
            if (h.IsNetwork)
                return CrxRoleGuess.Workstation;
            if (h.IsLocal && HasLocalDatabaseEngine)
                return CrxRoleGuess.Host;
            return CrxRoleGuess.Unknown;
        }
    }

    /// <summary>
    /// Guards _cached, _lastKickUtc and _kickInFlight.
    /// </summary>
    private static readonly object Gate = new();

    private static MachineFacts? _cached;

    public static MachineFacts Current
    {
        get
        {
            // The first caller runs Read while holding the lock, so concurrent callers wait for
            // it; after that the same snapshot is returned, however old, until Refresh replaces
            // it.
            lock (Gate) return _cached ?? (_cached = Read());
        }
    }

    public static MachineFacts Refresh()
    {
        // Read runs outside the lock so a slow read does not hold up Cached; if two refreshes
        // overlap, the one that finishes last wins.
        var fresh = Read();
        lock (Gate) _cached = fresh;
        return fresh;
    }

    public static MachineFacts? Cached
    {
        get
        {
            // Never starts a read; null until Current or Refresh has run once.
            lock (Gate) return _cached;
        }
    }

    static readonly TimeSpan RereadInterval = TimeSpan.FromSeconds(30);
    static DateTime _lastKickUtc = DateTime.MinValue;
    static bool _kickInFlight;

    /// <summary>
    /// Returns a role only when the cached snapshot has an H drive. Otherwise it schedules a
    /// background read and returns null, so a machine with no H drive always gets null here.
    /// </summary>
    public static CrxRoleGuess? TryGetTrustedRole()
    {
        var cached = Cached;
        if (cached?.PharmacyDrive is not null)
            return cached.CrxRole;

        KickRead();
        return null;
    }

    public static void KickRead()
    {
        lock (Gate)
        {
            // Check and set happen under the same lock so two callers cannot both start a read.
            // _lastKickUtc starts at MinValue, so the first call always passes; if a read ended at
            // 10:00:00, a call at 10:00:20 returns and one at 10:00:31 starts a read.
            if (_kickInFlight || DateTime.UtcNow - _lastKickUtc < RereadInterval) return;
            _kickInFlight = true;
        }

        _ = Task.Run(() =>
        {
            try { Refresh(); }
            catch (Exception ex) { Logger.Warn("Background machine-facts read failed: " + ex.Message, nameof(MachineFacts)); }
            finally
            {
                // Set in finally, so a failed read also waits out the interval before another try.
                lock (Gate) { _lastKickUtc = DateTime.UtcNow; _kickInFlight = false; }
            }
        });
    }

    private const int ReadyDeadlineMs = 2500;

    public static MachineFacts Read()
    {
        // Times the whole read so a slow one can be logged.
        var sw = Stopwatch.StartNew();

        string machineName = Environment.MachineName;
        bool domainJoined = false;
        string? domain = null;
        bool serverSku = false;
        string caption = "";
        string version = "";
        DateTime? lastBoot = null;

        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Name, Domain, PartOfDomain FROM Win32_ComputerSystem");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    // If more than one row came back, the last one wins.
                    machineName = mo["Name"] as string ?? machineName;
                    domainJoined = (mo["PartOfDomain"] as bool?) ?? false;
                    domain = mo["Domain"] as string;
                }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read computer system facts: " + ex.Message, nameof(MachineFacts));
        }

        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Caption, Version, ProductType, LastBootUpTime FROM Win32_OperatingSystem");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    caption = mo["Caption"] as string ?? "";
                    version = mo["Version"] as string ?? "";
                    // ProductType 1 is a workstation and 2 or 3 a domain controller or server; a
                    // missing value is treated as 1.
                    serverSku = Convert.ToInt32(mo["ProductType"] ?? 1) != 1;
                    // The CIM datetime string needs at least 14 characters for date and time; the
                    // converter yields local time, so it is turned into UTC to match Uptime.
                    if (mo["LastBootUpTime"] is string raw && raw.Length >= 14)
                        lastBoot = ManagementDateTimeConverter.ToDateTime(raw).ToUniversalTime();
                }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read operating system facts: " + ex.Message, nameof(MachineFacts));
        }

        var drives = ReadDrives();
        var adapters = ReadAdapters();
        var services = ReadDatabaseEngines();
        var rebootReasons = ReadRebootPending();

        // A blank domain is stored as null.
        var facts = new MachineFacts(
            machineName, domainJoined, string.IsNullOrWhiteSpace(domain) ? null : domain, serverSku,
            caption, version, lastBoot, drives, adapters, services, rebootReasons);

        sw.Stop();

        if (sw.ElapsedMilliseconds > 3000)
            Logger.Warn(
                $"Reading machine facts took {sw.ElapsedMilliseconds}ms " +
                "(a mapped drive whose server is gone is the usual cause).",
                nameof(MachineFacts));

        return facts;
    }

    // ----- per-area readers ------------------
    private static IReadOnlyList<DriveFact> ReadDrives()
    {
        // Both maps are keyed by DeviceID, such as "C:", ignoring case.
        var unc = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var kinds = new Dictionary<string, DriveType>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT DeviceID, DriveType, ProviderName FROM Win32_LogicalDisk");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    string letter = mo["DeviceID"] as string ?? "";
                    if (letter.Length == 0) continue;

                    // WMI drive type codes line up with System.IO.DriveType (3 fixed, 4 network
                    // and so on); a missing value becomes 0, Unknown.
                    kinds[letter] = (DriveType)Convert.ToInt32(mo["DriveType"] ?? 0);

                    // ProviderName holds the remote path of a mapped drive; only non-empty values
                    // are kept.
                    if (mo["ProviderName"] is string provider && provider.Length > 0)
                        unc[letter] = provider;
                }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read logical disks: " + ex.Message, nameof(MachineFacts));
        }

        // Only drives WMI reported are listed, sorted so "C:" comes before "H:".
        var letters = kinds.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        var ready = ReadyStates(letters, ReadyDeadlineMs);

        // A letter missing from the readiness map reads as not ready.
        return letters.Select(l => new DriveFact(
                l, kinds[l], ready.GetValueOrDefault(l),
                unc.TryGetValue(l, out var u) ? u : null))
            .ToList();
    }

    private static IReadOnlyDictionary<string, bool> ReadyStates(
        IReadOnlyList<string> letters, int deadlineMs)
    {
        // Each DriveInfo.IsReady runs on its own task because it can block on an unreachable
        // server; exceptions inside become false.
        var tasks = letters.ToDictionary(
            letter => letter,
            letter => Task.Run(() =>
            {
                try { return new DriveInfo(letter).IsReady; }
                catch { return false; }
            }),
            StringComparer.OrdinalIgnoreCase);

        try
        {
            // The timeout overload returns when the deadline passes; tasks still running are left
            // to finish on their own.
            Task.WaitAll(tasks.Values.ToArray(), deadlineMs);
        }
        catch
        {
            /* ignore */
        }

        // Only a task that has completed with true counts; one still pending at 2500 ms gives
        // false.
        return tasks.ToDictionary(
            kv => kv.Key,
            kv => kv.Value.IsCompletedSuccessfully && kv.Value.Result,
            StringComparer.OrdinalIgnoreCase);
    }

    private static IReadOnlyList<AdapterFact> ReadAdapters()
    {
        var list = new List<AdapterFact>();
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Description, DHCPEnabled, IPAddress, DNSServerSearchOrder, DefaultIPGateway " +
                "FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled = True");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    // Keeps addresses with exactly three dots, so IPv6 entries such as "fe80::1"
                    // are dropped; the gateway is the first such address, or null.
                    var ips = (mo["IPAddress"] as string[] ?? [])
                        .Where(a => a.Count(c => c == '.') == 3)
                        .ToList();
                    var gw = (mo["DefaultIPGateway"] as string[] ?? [])
                        .FirstOrDefault(a => a.Count(c => c == '.') == 3);

                    list.Add(new AdapterFact(
                        mo["Description"] as string ?? "(adapter)",
                        (mo["DHCPEnabled"] as bool?) ?? false,
                        ips,
                        (mo["DNSServerSearchOrder"] as string[] ?? []).ToList(),
                        gw));
                }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read network adapters: " + ex.Message, nameof(MachineFacts));
        }
        return list;
    }

    private static IReadOnlyList<ServiceFact> ReadDatabaseEngines()
    {
        var list = new List<ServiceFact>();
        try
        {
            using var search = new ManagementObjectSearcher(
                "SELECT Name, DisplayName, State, StartMode FROM Win32_Service");
            using var results = search.Get();
            foreach (ManagementObject mo in results)
                using (mo)
                {
                    var name = mo["Name"] as string ?? "";
                    var display = mo["DisplayName"] as string ?? "";
                    // Only services that DatabaseEngineNames.LooksLikeEngine accepts are kept;
                    // HasLocalDatabaseEngine and CrxRole depend on this list.
                    if (!DatabaseEngineNames.LooksLikeEngine(name, display)) continue;

                    list.Add(new ServiceFact(
                        name, display,
                        mo["State"] as string ?? "",
                        mo["StartMode"] as string ?? ""));
                }
        }
        catch (Exception ex)
        {
            Logger.Warn("Could not read services: " + ex.Message, nameof(MachineFacts));
        }
        return list;
    }

    private static IReadOnlyList<string> ReadRebootPending()
    {
        var reasons = new List<string>();

        // The key's existence alone is the signal; no values are read.
        void TryKey(string path, string reason)
        {
            try
            {
                using var k = Registry.LocalMachine.OpenSubKey(path, writable: false);
                if (k is not null) reasons.Add(reason);
            }
            catch
            {
                // access / virtualisation — leave it out
            }
        }

        try
        {
            var winSxs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "WinSxS", "pending.xml");
            // A pending.xml under WinSxS counts as an update still being applied.
            if (File.Exists(winSxs))
                reasons.Add("Windows is part-way through installing an update");
        }
        catch
        {
            /* ignore */
        }

        // Reasons are collected in a fixed order: the pending file, then servicing, then Windows
        // Update.
        TryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            "Windows component servicing is waiting for a restart");
        TryKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            "Windows Update is waiting for a restart");

        return reasons;
    }
}
