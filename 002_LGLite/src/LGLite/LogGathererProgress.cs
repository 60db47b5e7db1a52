/*
 * Carries a progress report as event data: items done out of a total, both fixed at construction.
 */
using System;

namespace LGLite
{
    public class LogGathererProgress : EventArgs
    {
        public int Done { get; }
        public int Total { get; }

        public LogGathererProgress(int done, int total)
        {
            Done = done;
            Total = total;
        }
    }
}
