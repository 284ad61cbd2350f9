using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32;

namespace AppDashboard.Services
{
    /// <summary>
    /// The business-PC side of graceful recovery: put Windows back behind a login
    /// screen, and say - honestly - whether that is what is now in place.
    /// </summary>
    public static class AutoLogon
    {
        private const string WinlogonPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
        private const string SecretKey = "DefaultPassword";

        public static bool IsElevated()
        {
            // The one elevation check, shared with the rest of the app.
            return Platform.Elevation.IsElevated();
        }

        /// <summary>True if Windows is currently set to log a user on itself.</summary>
        public static bool IsConfigured()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(WinlogonPath);
                // Only the exact string "1" counts. Any other value, a missing key or a failed
                // read all report not configured.
                return string.Equals(key?.GetValue("AutoAdminLogon") as string, "1",
                                     StringComparison.Ordinal);
            }
            catch { return false; }
        }

        public static string? ConfiguredUser()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(WinlogonPath);
                var u = key?.GetValue("DefaultUserName") as string;
                var d = key?.GetValue("DefaultDomainName") as string;
                if (string.IsNullOrEmpty(u)) return null;
                // For example, domain "OFFICE" and user "desk1" give "OFFICE\desk1". With no
                // domain, only the user name is returned.
                return string.IsNullOrEmpty(d) ? u : d + @"\" + u;
            }
            catch { return null; }
        }

        /// <summary>
        /// Let Windows log itself on after a power cut: <c>AutoAdminLogon = 1</c> with
        /// that account's name, password and domain.
        /// <para>
        /// Logging on is what starts everything this software runs. The cost is as plain
        /// as the benefit: the password is stored on this machine.
        /// </para>
        /// Only this machine's own autologon entry is ever touched - never Group
        /// Policy, never another program's
        /// </summary>
        public static AutoLogonResult Enable(string username, string domain, string password)
        {
            // Checked up front, so an unelevated caller gets NeedsElevation instead of a generic
            // Failed from a denied write.
            if (!IsElevated())
                return AutoLogonResult.NeedsElevation;

            try
            {
                // Written to the LSA secret, which Winlogon reads for AutoAdminLogon. No
                // plaintext value is left lying in the registry, and the secret is the one
                // that survives a reboot. It is stored first, so a failure leaves autologon as
                // it was instead of switched on with no password.
                if (!StoreSecret(password))
                    return AutoLogonResult.Failed;

                using (var key = Registry.LocalMachine.OpenSubKey(WinlogonPath, writable: true))
                {
                    if (key == null)
                        return AutoLogonResult.Failed;
                    key.SetValue("AutoAdminLogon", "1", RegistryValueKind.String);
                    key.SetValue("DefaultUserName", username, RegistryValueKind.String);
                    // A null domain is written as an empty string.
                    key.SetValue("DefaultDomainName", domain ?? "", RegistryValueKind.String);

                    // A plaintext value here is where a stale password would otherwise survive;
                    // the LSA secret is the one that is read.
                    key.DeleteValue(SecretKey, throwOnMissingValue: false);
                }
                return AutoLogonResult.Ok;
            }
            catch
            {
                return AutoLogonResult.Failed;
            }
        }

        /// <summary>Put login back the way it was: off, and nothing left behind.</summary>
        public static AutoLogonResult Disable()
        {
            if (!IsElevated())
                return AutoLogonResult.NeedsElevation;

            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(WinlogonPath, writable: true))
                {
                    if (key != null)
                    {
                        key.SetValue("AutoAdminLogon", "0", RegistryValueKind.String);
                        key.DeleteValue(SecretKey, throwOnMissingValue: false);
                    }
                }
                StoreSecret(null);
                return AutoLogonResult.Ok;
            }
            catch
            {
                return AutoLogonResult.Failed;
            }
        }

        // A null password deletes the secret.
        private static bool StoreSecret(string? password)
        {
            var attrs = new LSA_OBJECT_ATTRIBUTES();
            // LsaOpenPolicy with a zero system name opens this machine's policy. Any nonzero
            // NTSTATUS is a failure, and then there is no handle to close.
            const uint POLICY_CREATE_SECRET = 0x20;

            if (LsaOpenPolicy(IntPtr.Zero, ref attrs, POLICY_CREATE_SECRET, out IntPtr handle) != 0)
                return false;

            try
            {
                var key = MakeLsaString(SecretKey);
                try
                {
                    uint rc;
                    if (password == null)
                    {
                        // Passing no data to LsaStorePrivateData deletes the secret. A separate
                        // import is needed because the ref parameter cannot take null.
                        rc = LsaStorePrivateDataDelete(handle, ref key, IntPtr.Zero);
                    }
                    else
                    {
                        var data = MakeLsaString(password);
                        try { rc = LsaStorePrivateData(handle, ref key, ref data); }
                        finally { FreeLsaString(ref data); }
                    }
                    // An NTSTATUS of 0 is success.
                    return rc == 0;
                }
                finally
                {
                    // Buffers are freed before the policy handle is closed, in reverse order of
                    // acquisition.
                    FreeLsaString(ref key);
                }
            }
            finally
            {
                LsaClose(handle);
            }
        }

        // LSA strings are UTF-16, with lengths in bytes.
        private static LSA_UNICODE_STRING MakeLsaString(string s)
        {
            // For example, 8 characters give Length 16 and MaximumLength 18, which includes the
            // terminator StringToHGlobalUni writes. The lengths are ushort, so this holds only up
            // to 32766 characters.
            return new LSA_UNICODE_STRING
            {
                Buffer = Marshal.StringToHGlobalUni(s),
                Length = (ushort)(s.Length * 2),
                MaximumLength = (ushort)((s.Length + 1) * 2)
            };
        }

        private static void FreeLsaString(ref LSA_UNICODE_STRING u)
        {
            // Buffer is reset after freeing, so a second call frees nothing.
            if (u.Buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(u.Buffer);
                u.Buffer = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Passed zeroed, as LsaOpenPolicy expects its object attributes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaOpenPolicy(IntPtr systemName,
                                                 ref LSA_OBJECT_ATTRIBUTES objectAttributes,
                                                 uint desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern uint LsaStorePrivateData(IntPtr policyHandle, ref LSA_UNICODE_STRING keyName,
                                                      ref LSA_UNICODE_STRING privateData);

        [DllImport("advapi32.dll", EntryPoint = "LsaStorePrivateData", SetLastError = true)]
        private static extern uint LsaStorePrivateDataDelete(IntPtr policyHandle, ref LSA_UNICODE_STRING keyName,
                                                            IntPtr privateData);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);
    }
}
