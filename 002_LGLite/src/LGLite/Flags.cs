/*
 * Parses command-line arguments into a Flags object with the CommandLine library, then normalizes
 * the result. Parse returns null on any parse error or a non-numeric positional hours value.
 * Otherwise it applies the two positional values over their named options and caps the retention
 * window at one week.
 */
using System;
using CommandLine;

namespace LGLite {
    public class Flags
    {
        /// <summary>
        /// The two positional values are an alternate form: the first overrides hoursToRetain and a
        /// second equal to "full" turns on fullGather, so "48 full" gives 48 hours and a full
        /// gather.
        /// </summary>
        [Value(0, Hidden = true, Required = false)]
        public string HoursToRetainOld { get; set; }

        [Value(1, Hidden = true, Required = false)]
        public string FullGatherOld { get; set; }

        [Option("outputFileName", Required = false, Separator = ' ')]
        public string OutputFileName { get; set; }

        [Option("fullGather", Default = false)]
        public bool FullGather { get; set; }

        [Option("runLogDigester", Default = false)]
        public bool RunLogDigester { get; set; }

        [Option("hoursToRetain", Default = DEFAULT_HOURS_TO_RETAIN, Separator = ' ')]
        public int HoursToRetain { get; set; }

        [Option("autoSubmit", Default = false)]
        public bool AutoSubmit { get; set; }

        [Option("excludeOculusLogs", Default = false)]
        public bool ExcludeOculusLogs { get; set; }

        [Option("collectUnityUnrealLogs", Default = false)]
        public bool CollectUnityUnrealLogs { get; set; }

        [Option("description", Required = false)]
        public string Description { get; set; }

        [Option("flytrapCategory", Required = false)]
        public string FlytrapCategory { get; set; }

        const int MAX_HOURS_TO_RETAIN = 24 * 7;   // Max is 1 week
        public const int DEFAULT_HOURS_TO_RETAIN = 24;   // Default is 1 day

        public static Flags Parse(string[] args)
        {
            var flagsParseResult = CommandLine.Parser.Default.ParseArguments<Flags>(args);

            // Help and version requests also come back as NotParsed, so they yield null too.
            if (flagsParseResult.Tag == ParserResultType.NotParsed) {
                return null;
            }

            var flags = ((Parsed<Flags>)flagsParseResult).Value;

            if (flags.HoursToRetainOld != null)
            {
                // A positional hours value that is not a number is a usage error, like a bad flag.
                int hoursToRetainOld;
                if (!int.TryParse(flags.HoursToRetainOld, out hoursToRetainOld))
                {
                    return null;
                }
                flags.HoursToRetain = hoursToRetainOld;
            }

            // Only the upper bound is enforced: 200 becomes 168, while 168 or less is kept as
            // given.
            if (flags.HoursToRetain > MAX_HOURS_TO_RETAIN)
            {
                flags.HoursToRetain = MAX_HOURS_TO_RETAIN;
            }

            if (flags.FullGatherOld != null && flags.FullGatherOld == "full")
            {
                flags.FullGather = true;
            }

            return flags;
        }
    }
}
