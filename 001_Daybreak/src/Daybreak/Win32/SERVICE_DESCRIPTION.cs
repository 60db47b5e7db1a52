/*
 * Sequential native layout holding one description string, marshaled as a pointer to a
 * wide-character string.
 */
using System.Runtime.InteropServices;

namespace Daybreak.Win32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct SERVICE_DESCRIPTION
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpDescription;
    }
}
