/*
 * Checks Flags.Parse: it returns null on an unknown flag or a non-numeric hours value, it accepts
 * bare positional hours and a mode word, and it limits hours to one week.
 */
using Xunit;

namespace LGLite.Tests
{
    public class FlagsTests
    {
        [Fact]
        public void AnUnknownFlagGivesNoFlags()
        {
            // Program.Main exits with 1 on a null parse.
            Assert.Null(Flags.Parse(new[] { "--noSuchFlag" }));
            Assert.Null(Flags.Parse(new[] { "--hoursToRetain", "many" }));
        }

        [Fact]
        public void LegacyPositionalHoursAndFullStillWork()
        {
            var flags = Flags.Parse(new[] { "48", "full" });
            Assert.Equal(48, flags.HoursToRetain);
            Assert.True(flags.FullGather);

            // The word quick in the mode position leaves FullGather off.
            flags = Flags.Parse(new[] { "48", "quick" });
            Assert.False(flags.FullGather);
        }

        [Fact]
        public void HoursAreClampedToOneWeek()
        {
            // One week is 7 × 24 = 168 hours, so both 500 and 1000 come back as 168.
            Assert.Equal(168, Flags.Parse(new[] { "--hoursToRetain", "500" }).HoursToRetain);
            Assert.Equal(168, Flags.Parse(new[] { "1000" }).HoursToRetain);
            // A flag that sets no hours leaves the default in place.
            Assert.Equal(Flags.DEFAULT_HOURS_TO_RETAIN, Flags.Parse(new[] { "--autoSubmit" }).HoursToRetain);
        }
    }
}
