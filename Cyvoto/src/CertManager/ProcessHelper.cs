/*
 * Finds a process's parent id by walking a Toolhelp snapshot of all processes. The snapshot handle
 * is closed in a finally block whether the search succeeds, fails or throws. An id that is not in
 * the snapshot gives 0.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Runtime.InteropServices;

namespace Cyvoto.CertManager
{
    public static class ProcessHelper
    {
        private const uint TH32CS_SNAPPROCESS = 2;

        [StructLayout(LayoutKind.Sequential)]
        private class PROCESSENTRY32
        {
            /// <summary>
            /// dwSize must hold the structure size before Process32First is called, or the call
            /// fails.
            /// </summary>
            public int dwSize = Marshal.SizeOf(typeof(PROCESSENTRY32));

            public int cntUsage;
            public int th32ProcessID;
            public IntPtr th32DefaultHeapID = IntPtr.Zero;
            public int th32ModuleID;
            public int cntThreads;
            public int th32ParentProcessID;
            public int pcPriClassBase;
            public int dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 520)]
            public string szExeFile;
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool Process32First([In]IntPtr hSnapshot, [In, Out] PROCESSENTRY32 lppe);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool Process32Next([In]IntPtr hSnapshot, [In, Out] PROCESSENTRY32 lppe);

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr CreateToolhelp32Snapshot([In]uint dwFlags, [In]uint th32ProcessID);

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool CloseHandle([In]IntPtr hObject);

        private const int MAX_PATH = 260;

        public static int GetParentProcess(int id)
        {
            PROCESSENTRY32 pe32 = new PROCESSENTRY32();
            IntPtr hSnapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
            bool retval = false;

            try
            {
                // A failed first read, including one on a snapshot that could not be created,
                // throws with the Win32 error code.
                if (!Process32First(hSnapshot, pe32))
                {
                    int errCode = Marshal.GetLastWin32Error();
                    throw new Win32Exception(errCode);
                }

                while (!(retval = (pe32.th32ProcessID == id)) && Process32Next(hSnapshot, pe32));


                if (retval)
                {
                    return pe32.th32ParentProcessID;
                }
                return 0;
            }
            finally
            {
                CloseHandle(hSnapshot);
            }
        }

    }
}
