/*
 * Rule directions passed to COM as integers; numbering starts at 1, so in is 1, out is 2 and max
 * is 3.
 */
using System;
using System.Runtime.InteropServices;

namespace NetFwTypeLib
{
    [TypeLibType(16), Guid("58FBCF7C-E7A9-467C-80B3-FC65E8FCCA08")]
    public enum NET_FW_RULE_DIRECTION_
    {
        NET_FW_RULE_DIR_IN = 1,
        NET_FW_RULE_DIR_OUT,
        NET_FW_RULE_DIR_MAX
    }
}
