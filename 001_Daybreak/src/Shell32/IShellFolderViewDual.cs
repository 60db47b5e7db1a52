/*
 * Declares one read-only Application property on a COM folder view interface; the value comes back
 * as an IDispatch pointer typed as object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Shell32
{
    [ComImport, TypeLibType(4160), Guid("E7A1AF80-4D96-11CF-960C-0080C7F4EE85")]
    public interface IShellFolderViewDual
    {
        [DispId(1610743808)]
        object Application { [DispId(1610743808), MethodImpl(MethodImplOptions.InternalCall), TypeLibFunc(16580)] [return: MarshalAs(UnmanagedType.IDispatch)] get; }
    }
}
