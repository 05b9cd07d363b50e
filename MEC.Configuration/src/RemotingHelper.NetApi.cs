using System;
using System.Runtime.InteropServices;

namespace MEC.Configuration
{
    public partial class RemotingHelper
    {
        /// <summary>Join status of the machine (server null) and its domain or workgroup name, freed with NetApiBufferFree.</summary>
        [DllImport("netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetJoinStatus status);

        [DllImport("netapi32.dll", SetLastError = true)]
        private static extern int NetApiBufferFree(IntPtr buffer);
    }
}
