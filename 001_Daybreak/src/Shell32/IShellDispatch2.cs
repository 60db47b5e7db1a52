/*
 * Declares a shell dispatch interface that extends IShellDispatch with one ShellExecute call,
 * which runs a file through the shell.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, TypeLibType(4160), Guid("A4C6892C-3BA9-11D2-9DEA-00C04FB16162")]
    public interface IShellDispatch2 : IShellDispatch
    {
        /// <summary>
        /// The four trailing arguments are marshaled as VARIANTs and marked Optional, so C# callers
        /// may leave them out and Type.Missing is passed in their place.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1610809345)]
        void ShellExecute([In, MarshalAs(UnmanagedType.BStr)] string File, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vArgs, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vDir, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vOperation, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vShow);
    }
}
