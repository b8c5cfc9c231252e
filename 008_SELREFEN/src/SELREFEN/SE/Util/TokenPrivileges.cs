/*
 * Turns a named privilege on or off in the current process's access token through advapi32. Each
 * public method opens the process token, looks up the privilege's LUID by name, and fills a
 * one-entry TOKEN_PRIVILEGES structure. It passes that structure to AdjustTokenPrivileges and
 * returns that call's result, and any exception is reported as false.
 */
using System;
using System.Runtime.InteropServices;

namespace SELREFEN.SE.Util {
    public static class TokenPrivileges {
        private const uint SE_PRIVILEGE_ENABLED_BY_DEFAULT = 0x00000001;
        private const uint SE_PRIVILEGE_ENABLED = 0x00000002;
        private const uint SE_PRIVILEGE_REMOVED = 0x00000004;
        private const uint SE_PRIVILEGE_USED_FOR_ACCESS = 0x80000000;
        private const int TOKEN_QUERY = 0x00000008;
        private const int TOKEN_ADJUST_PRIVILEGES = 0x00000020;

        /// <summary>
        /// These are privilege names that LookupPrivilegeValue accepts, meant to be passed to
        /// EnablePrivilege or DisablePrivilege.
        /// </summary>
        public const string SE_TIME_ZONE_NAME = "SeTimeZonePrivilege";
        public const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege";
        public const string SE_RESTORE_NAME = "SeRestorePrivilege";
        public const string SE_BACKUP_NAME = "SeBackupPrivilege";

        /// <summary>
        /// Pack = 1 places the 8-byte LUID directly after the 4-byte count, 16 bytes in all, so the
        /// structure matches a TOKEN_PRIVILEGES with exactly one entry and Count must stay 1.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct TOKEN_PRIVILEGES {
            public int Count;
            public long Luid;
            public uint Attr;
        }

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool AdjustTokenPrivileges(IntPtr htok, bool disall, ref TOKEN_PRIVILEGES newst, int len, IntPtr prev, IntPtr relen);

        [DllImport("Kernel32.dll", ExactSpelling = true)]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr h, int acc, ref IntPtr phtok);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LookupPrivilegeValue(string host, string name, ref long pluid);

        public static bool EnablePrivilege(string privilege) {

            try {

                bool retVal;
                IntPtr hproc = GetCurrentProcess();
                IntPtr htok = IntPtr.Zero;

                OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);

                TOKEN_PRIVILEGES tkp;
                tkp.Count = 1;
                tkp.Luid = 0;
                tkp.Attr = SE_PRIVILEGE_ENABLED;

                // A null host looks the name up on the local system, and the LUID is written
                // straight into tkp.
                LookupPrivilegeValue(null, privilege, ref tkp.Luid);

                // disall is false, so only the entry in tkp is changed; no previous-state buffer
                // is requested, so the length is 0.
                retVal = AdjustTokenPrivileges(htok, false, ref tkp, 0, IntPtr.Zero, IntPtr.Zero);

                return retVal;
            }
            catch {
                return false;
            }
        }

        public static bool DisablePrivilege(string privilege) {
            try {

                bool retVal;
                IntPtr hproc = GetCurrentProcess();
                IntPtr htok = IntPtr.Zero;

                OpenProcessToken(hproc, TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref htok);

                TOKEN_PRIVILEGES tkp;
                tkp.Count = 1;
                tkp.Luid = 0;
                // Attributes of 0 leave the enabled flag clear, which disables the privilege.
                tkp.Attr = 0x00;

                LookupPrivilegeValue(null, privilege, ref tkp.Luid);


                // The length 128 * 8 = 1024 describes a previous-state buffer, which is passed as
                // IntPtr.Zero here.
                retVal = AdjustTokenPrivileges(htok, false, ref tkp, (128 * 8), IntPtr.Zero, IntPtr.Zero);

                return retVal;
            }
            catch {
                return false;
            }

        }


    }

}
