/*
 * Lists the sessions on the local server and keeps only those in the active state.
 * WTSEnumerateSessions fills an unmanaged array, each entry is copied into a managed struct, and
 * the buffer is then released with WTSFreeMemory. If enumeration fails, the caller gets an empty
 * list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Module
{
    public static class FctGetActiveSessions
    {
        /// <summary>
        /// Field order and types must mirror the native session record, because the marshalled size
        /// of this struct is used as the array stride. pWinStationName points into the buffer
        /// released before the method returns.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct WTS_SESSION_INFO
        {
            public uint SessionID;
            public IntPtr pWinStationName;
            public int State;
        }

        private const int WTSActive = 0;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSEnumerateSessions(IntPtr hServer, int Reserved, int Version, out IntPtr ppSessionInfo, out int pCount);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr pMemory);

        internal static List<WTS_SESSION_INFO> GetActiveSessions()
        {
            List<WTS_SESSION_INFO> ActiveSessions = new List<WTS_SESSION_INFO>();

            if (WTSEnumerateSessions(IntPtr.Zero, 0, 1, out IntPtr ppSessionInfo, out int count))
            {
                // In a 64-bit process the uint is padded to 8 bytes before the pointer, so each
                // entry takes 24 bytes and entry 2 starts at ppSessionInfo + 48.
                int size = Marshal.SizeOf(typeof(WTS_SESSION_INFO));
                for (int i = 0; i < count; i++)
                {
                    WTS_SESSION_INFO session = (WTS_SESSION_INFO)Marshal.PtrToStructure(ppSessionInfo + i * size, typeof(WTS_SESSION_INFO));
                    if (session.State == WTSActive)
                    {
                        ActiveSessions.Add(session);
                    }
                }
                WTSFreeMemory(ppSessionInfo);
            }

            return ActiveSessions;
        }
    }
}
