/*
 * Declares a COM firewall rule whose properties each have a getter and a setter, so a rule object
 * can be set up field by field and then passed to INetFwRules.Add; each member carries a DispId
 * that identifies it on the native object.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [ComImport, TypeLibType(4160), Guid("AF230D27-BABA-4E42-ACED-F524F22CFCE2")]
    public interface INetFwRule
    {
        [DispId(1)]
        string Name
        {
            // String getters return BSTRs, which the marshaler converts into managed strings.
            [DispId(1), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            // The setter has no MarshalAs, but strings passed to COM interface methods marshal as
            // BSTR by default, which matches the getter.
            [DispId(1), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(2)]
        string Description
        {
            [DispId(2), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(2), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(3)]
        string ApplicationName
        {
            [DispId(3), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(3), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Protocol is a plain int, so any number the caller sets goes to the native side with no
        /// managed enum to check it.
        /// </summary>
        [DispId(5)]
        int Protocol
        {
            [DispId(5), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(5), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Direction uses NET_FW_RULE_DIRECTION_, whose members start at 1, so a default value of 0
        /// matches none of them.
        /// </summary>
        [DispId(11)]
        NET_FW_RULE_DIRECTION_ Direction
        {
            [DispId(11), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(11), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(14)]
        bool Enabled
        {
            [DispId(14), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(14), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        [DispId(15)]
        string Grouping
        {
            [DispId(15), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [DispId(15), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Profiles is also a plain int that passes through unchanged.
        /// </summary>
        [DispId(16)]
        int Profiles
        {
            [DispId(16), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(16), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }

        /// <summary>
        /// Action takes NET_FW_ACTION_, where block is 0 and allow is 1.
        /// </summary>
        [DispId(18)]
        NET_FW_ACTION_ Action
        {
            [DispId(18), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            get;
            [DispId(18), TypeLibFunc(64), MethodImpl(MethodImplOptions.InternalCall)]
            set;
        }
    }
}
