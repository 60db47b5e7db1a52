/*
 * Exercises the Lumberjack logger, which is set up from a writer factory and a version string. The
 * tests check that messages are appended after earlier content, following one version line. They
 * check that lines logged from parallel threads stay whole. They also check that a writer the
 * factory cannot create leaves Log silent, while a writer closed after setup makes Log throw and
 * SafeLog stay quiet.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Daybreak.Core;
using Xunit;

namespace LGLite.Tests
{
    public class LumberjackTests
    {
        [Fact]
        public void EachLogCallAppendsOneFlushedLineAfterTheVersion()
        {
            var path = Path.Combine(Path.GetTempPath(), "lumberjack-" + Guid.NewGuid() + ".log");
            // The existing line proves the writer appends rather than truncating.
            File.WriteAllText(path, "earlier run" + Environment.NewLine);
            // The same factory shape as Program.Main's.
            Lumberjack.Initialise(() => new StreamWriter(path, true), "1.16.0.0");
            Lumberjack.Log(Lumberjack.Severity.Warning, "something odd");

            var lines = File.ReadAllLines(path);
            // The three lines are the earlier run, the version line Initialise writes, and the
            // message; the file is read while the writer is still open, so the message must
            // already be flushed.
            Assert.Equal(3, lines.Length);
            Assert.Equal("earlier run", lines[0]);
            Assert.Contains("1.16.0.0", lines[1]);
            Assert.EndsWith("[Warning] something odd", lines[2]);
        }

        [Fact]
        public void LinesFromManyThreadsStayWhole()
        {
            var log = new StringWriter();
            Lumberjack.Initialise(() => log, "1.16.0.0");

            // Four hundred concurrent calls share one StringWriter, so any interleaved write would
            // break a line and fail the pattern below.
            Parallel.For(0, 400, i => Lumberjack.Log(Lumberjack.Severity.Debug, $"message {i} end"));

            // Skip(1) drops the version line.
            var lines = log.ToString().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries).Skip(1).ToList();
            Assert.Equal(400, lines.Count);
            Assert.All(lines, l => Assert.Matches(@"\[Debug\] message \d+ end$", l));
        }

        [Fact]
        public void AMissingLogFolderTurnsLoggingOffAndNothingThrows()
        {
            // The Guid folder is never created, so the StreamWriter constructor fails inside the
            // factory.
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString(), "PriveNo.log");
            Lumberjack.Initialise(() => new StreamWriter(missing, true), "1.16.0.0");
            Lumberjack.Log(Lumberjack.Severity.Error, "goes nowhere");
            Assert.False(File.Exists(missing));

            var closed = new StringWriter();
            Lumberjack.Initialise(() => closed, "1.16.0.0");
            // Setup succeeded with the open writer, so only the later write fails.
            closed.Dispose();
            Assert.Throws<ObjectDisposedException>(() => Lumberjack.Log(Lumberjack.Severity.Info, "write fails"));
            // SafeLog must swallow the same failure that Log threw.
            Lumberjack.SafeLog(Lumberjack.Severity.Info, "write fails quietly");
        }
    }
}
