/*
 * P/Invoke declarations for opening the service control manager and a service, locking its
 * database, and reading and changing a service's configuration. The A-suffixed entry points are
 * the ANSI forms, so their strings are marshalled as ANSI. The enums hold only the access masks
 * and type bits these calls use. A manager handle, then a service handle, are opened and each is
 * closed with CloseServiceHandle; a database lock is released with UnlockServiceDatabase.
 */
using System;
using System.Runtime.InteropServices;

namespace SELREFEN.I2.I2Service
{
    /// <summary>
    /// The service control manager calls (advapi32) that ProjectInstaller.SetInteractiveFlag makes.
    /// Handles are ints, as the installer keeps them.
    /// </summary>
    public class Win32Svc
    {
        public enum ServiceControlManagerType
        {
            SC_MANAGER_ALL_ACCESS = 0xF003F
        }

        public enum ACCESS_TYPE
        {
            SERVICE_ALL_ACCESS = 0xF01FF
        }

        /// <summary>
        /// The bits combine: 0x10 | 0x100 = 0x110 is an own-process service allowed to interact
        /// with the desktop.
        /// </summary>
        [Flags]
        public enum ServiceType
        {
            SERVICE_WIN32_OWN_PROCESS = 0x10,
            SERVICE_INTERACTIVE_PROCESS = 0x100
        }

        /// <summary>
        /// Sequential ANSI layout to match the structure QueryServiceConfig fills, whose string
        /// fields are pointers read back as ANSI strings.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public class QUERY_SERVICE_CONFIG
        {
            public int dwServiceType;
            public int dwStartType;
            public int dwErrorControl;
            public string lpBinaryPathName;
            public string lpLoadOrderGroup;
            public int dwTagId;
            public string lpDependencies;
            public string lpServiceStartName;
            public string lpDisplayName;
        }

        [DllImport("advapi32.dll")]
        public static extern int OpenSCManagerA(string lpMachineName, string lpDatabaseName, ServiceControlManagerType dwDesiredAccess);

        [DllImport("advapi32.dll")]
        public static extern int LockServiceDatabase(int hSCManager);

        [DllImport("advapi32.dll")]
        public static extern int OpenServiceA(int hSCManager, string lpServiceName, ACCESS_TYPE dwDesiredAccess);

        /// <summary>
        /// Takes IntPtr handles and a caller's buffer; with too small a buffer it returns false and
        /// sets pcbBytesNeeded to the size required.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi)]
        public static extern bool QueryServiceConfig(IntPtr hService, IntPtr lpServiceConfig, uint cbBufSize, out uint pcbBytesNeeded);

        /// <summary>
        /// A number of -1 (SERVICE_NO_CHANGE) or a null string leaves that setting unchanged.
        /// </summary>
        [DllImport("advapi32.dll")]
        public static extern bool ChangeServiceConfigA(int hService, ServiceType dwServiceType, int dwStartType, int dwErrorControl,
            string lpBinaryPathName, string lpLoadOrderGroup, int lpdwTagId, string lpDependencies, string lpServiceStartName,
            string lpPassword, string lpDisplayName);

        [DllImport("advapi32.dll")]
        public static extern bool CloseServiceHandle(int hSCObject);

        [DllImport("advapi32.dll")]
        public static extern bool UnlockServiceDatabase(int ScLock);
    }
}
