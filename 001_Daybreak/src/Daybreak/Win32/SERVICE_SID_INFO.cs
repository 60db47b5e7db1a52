/*
 * Sequential native layout wrapping a single unsigned service SID type value.
 */
using System.Runtime.InteropServices;

namespace Daybreak.Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_SID_INFO
    {
        public uint dwServiceSidType;
    }
}
