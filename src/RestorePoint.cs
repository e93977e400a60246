/*
 * Creates a System Restore point before Install changes anything. It begins an application-install
 * system change named by the description and ends it at once, which commits the point. When Windows
 * refuses, for example because System Restore is turned off, Create returns and the install goes on.
 */
using System;
using System.Runtime.InteropServices;

namespace Versus.Setup
{
    internal static class RestorePoint
    {
        const int BeginSystemChange = 100;
        const int EndSystemChange = 101;
        const int ApplicationInstall = 0;

        // srrestoreptapi.h packs both structures to one byte; the description holds at most 256
        // characters, its terminator included.
        [StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Unicode)]
        struct RestorePointInfo
        {
            internal int EventType;
            internal int RestorePointType;
            internal long SequenceNumber;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            internal string Description;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        struct StateManagerStatus
        {
            internal int Status;
            internal long SequenceNumber;
        }

        [DllImport("srclient.dll", CharSet = CharSet.Unicode)]
        static extern bool SRSetRestorePointW(ref RestorePointInfo info, out StateManagerStatus status);

        internal static void Create(string description)
        {
            var info = new RestorePointInfo { EventType = BeginSystemChange, RestorePointType = ApplicationInstall, Description = description };
            StateManagerStatus status;
            try
            {
                if (!SRSetRestorePointW(ref info, out status))
                    return;
            }
            catch (DllNotFoundException)
            {
                // Editions without System Restore have no srclient.dll.
                return;
            }
            // Ending the change with the sequence number Windows gave commits the point.
            info.EventType = EndSystemChange;
            info.SequenceNumber = status.SequenceNumber;
            SRSetRestorePointW(ref info, out status);
        }
    }
}
