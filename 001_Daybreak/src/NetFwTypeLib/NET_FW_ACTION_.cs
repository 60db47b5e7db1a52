/*
 * Firewall rule actions passed to COM as integers: block is 0, allow is 1 and max is 2.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [TypeLibType(16), Guid("58FBCF7C-E7A9-467C-80B3-FC65E8FCCA08")]
    public enum NET_FW_ACTION_
    {
        NET_FW_ACTION_BLOCK,
        NET_FW_ACTION_ALLOW,
        NET_FW_ACTION_MAX
    }
}
