/*
 * Runs LogGatherer end to end over the private app-data tree of Fixture and checks the zip it
 * leaves on the test Desktop. The tests cover its name, the folder each kind of log lands in,
 * which files pass the age cutoff, how crash reports are split, and the text of the analysis
 * entry. Each test first calls Fixture.Reset and then writes files with chosen ages, so the gather
 * sees only those inputs. Tests run one after another because the assembly turns off parallel
 * runs, so the shared tree and the process-wide log are not contended.
 */
using System;
using System.IO;
using System.Linq;
using Daybreak.Core;
using Microsoft.Win32;
using Xunit;

namespace LGLite.Tests
{
    public class GatherTests
    {
        /// <summary>
        /// The folder under app data where the tests write crash reports and dumps; the gather
        /// files them under OculusCrashDumps or OculusDeadlockDumps.
        /// </summary>
        private const string Breakpad = "Oculus/SELDEREXServerBreakpad/";

        /// <summary>
        /// Runs the gather as Program.StartBackgroundMode does.
        /// </summary>
        private static string Gather(params string[] args)
        {
            // Run returns the full path of the zip it wrote, which the tests open through Fixture.
            return new LogGatherer(Flags.Parse(args)).Run();
        }

        private static string[] Lines(string text)
        {
            // Splitting with None keeps the empty piece after a trailing newline, which is why the
            // expected arrays below end with "".
            return text.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
        }

        [Fact]
        public void CommandLineGatherWritesOneZipOnTheDesktop()
        {
            Fixture.Reset();
            Fixture.WriteFile("Oculus/Service_job.txt", "started\nIMU samples stopped\n", 1);
            Fixture.WriteFile("Oculus/ServerLog_job_new.txt", "fresh", 1);
            // At 48 hours this file is twice the 24-hour cutoff passed to the gather below.
            Fixture.WriteFile("Oculus/ServerLog_job_old.txt", "stale", 48);
            // A top-level is_deadlock_minidump of false keeps this report and its dump among the
            // ordinary crash dumps.
            Fixture.WriteFile(Breakpad + "crash_job.txt", "{\"is_deadlock_minidump\": false}", 1);
            Fixture.WriteFile(Breakpad + "crash_job.dmp", "MDMP", 1);

            var zip = Gather("--hoursToRetain", "24");

            Assert.Equal(Fixture.Desktop, Path.GetDirectoryName(zip));
            // The doubled braces leave {8} and {6} in the pattern, so the name must end in a group
            // of eight digits and a group of six digits before .zip.
            Assert.Matches($"^Oculus_Logs_{Environment.MachineName}_\\d{{8}}_\\d{{6}}\\.zip$", Path.GetFileName(zip));
            var entries = Fixture.Entries(zip);
            Assert.Contains("Diagnostics/OculusServiceLogs/Service_job.txt", entries);
            Assert.Contains("Diagnostics/OculusServerLogs/ServerLog_job_new.txt", entries);
            Assert.DoesNotContain("Diagnostics/OculusServerLogs/ServerLog_job_old.txt", entries);
            Assert.Contains("Diagnostics/OculusCrashDumps/crash_job.txt", entries);
            Assert.Contains("Diagnostics/OculusCrashDumps/crash_job.dmp", entries);
            // This entry is expected at the zip root even though the test wrote no such file.
            Assert.Contains("TaltaNorVersion.log", entries);
            // ReadEntry uses Single, so exactly one entry may start with AutoAnalysis_. Each
            // matching line is quoted after the name of its file in brackets.
            Assert.Contains("[Service_job.txt] IMU samples stopped", Fixture.ReadEntry(zip, "AutoAnalysis_"));
        }

        [Fact]
        public void ASecondGatherInTheSameProcessHoldsOnlyItsOwnFiles()
        {
            Fixture.Reset();
            Fixture.WriteFile("Oculus/Service_first.txt", "", 1);
            Assert.Contains("Diagnostics/OculusServiceLogs/Service_first.txt", Fixture.Entries(Gather()));

            // The first zip held Service_first.txt; this second gather in the same process leaves
            // out the service logs.
            var entries = Fixture.Entries(Gather("--excludeOculusLogs"));

            Assert.DoesNotContain("Diagnostics/OculusServiceLogs/Service_first.txt", entries);
            // Exactly one analysis entry, so nothing from the first gather is carried into the
            // second zip.
            Assert.Single(entries, e => e.StartsWith("AutoAnalysis_"));
        }

        [Fact]
        public void SummaryFilesEachScannedLineUnderItsFirstMatchingCategory()
        {
            Fixture.Reset();
            Fixture.WriteFile("Oculus/Service_clean.txt", "all fine\n", 1);
            // The first clean file's line matches nothing, so the report is only its heading and
            // No Error Found.
            Assert.Equal(new[] { "=============", "LOG ANALYSIS", "=============", "No Error Found", "" },
                Lines(Fixture.ReadEntry(Gather(), "AutoAnalysis_")));

            // Line a carries markers of two categories and is expected only under the earlier one,
            // OAFError. Line c is expected only under Known Specific Errors. Of the two load lines
            // only the 8.7 one is expected, and nothing here matches no category.
            Fixture.WriteFile("Oculus/Service_sum.txt", string.Join("\n",
                "a [OAF ERROR] and {!ERROR!} together",
                "b {!ERROR!} alone",
                "c Exception caught! [OAF ERROR]",
                "{WTDG}:   load avg 1s: 7.9",
                "{WTDG}:   load avg 1s: 8.7",
                "nothing here"), 1);
            // Link client logs are scanned as well, and this line is expected after the service
            // lines under All Service Errors.
            Fixture.WriteFile("Oculus/LinkClient_sum.txt", "d {!ERROR!} from the link client\n", 1);
            // Server logs are archived but never scanned.
            Fixture.WriteFile("Oculus/ServerLog_sum.txt", "e {!ERROR!} from the server\n", 1);

            // When anything is found, No Error Found gives way to a blank line and numbered
            // sections. Each underline is one character longer than its title, e.g. 24 characters
            // for 1. Known Specific Errors and 25 equals signs under it.
            Assert.Equal(new[]
            {
                "=============", "LOG ANALYSIS", "=============", "",
                "=========================", "1. Known Specific Errors", "=========================",
                "[Service_sum.txt] c Exception caught! [OAF ERROR]",
                "[Service_sum.txt] {WTDG}:   load avg 1s: 8.7",
                "============", "2. OAFError", "============",
                "[Service_sum.txt] a [OAF ERROR] and {!ERROR!} together",
                "======================", "3. All Service Errors", "======================",
                "[Service_sum.txt] b {!ERROR!} alone",
                "[LinkClient_sum.txt] d {!ERROR!} from the link client",
                ""
            }, Lines(Fixture.ReadEntry(Gather(), "AutoAnalysis_")));
        }

        [Fact]
        public void LogsNewerThanTheCutoffAreTakenButNeverFewerThanTheLastThree()
        {
            Fixture.Reset();
            // Four service logs aged 1 to 4 hours, all inside the 24-hour cutoff.
            foreach (var i in Enumerable.Range(1, 4))
                Fixture.WriteFile($"Oculus/Service_fresh{i}.txt", "", i);
            Fixture.WriteFile("Oculus/GuardianBoundary_new.txt", "", 1);
            foreach (var age in new[] { 30, 40, 50 })
                Fixture.WriteFile($"Oculus/GuardianBoundary_old{age}.txt", "", age);

            var entries = Fixture.Entries(Gather("--hoursToRetain", "24"));

            foreach (var i in Enumerable.Range(1, 4))
                Assert.Contains($"Diagnostics/OculusServiceLogs/Service_fresh{i}.txt", entries);
            Assert.Contains("Diagnostics/OculusGuardianLogs/GuardianBoundary_new.txt", entries);
            // The old30 and old40 files pass although they are past the cutoff: with the 1-hour
            // file they are the three newest, and old50 is the fourth.
            Assert.Contains("Diagnostics/OculusGuardianLogs/GuardianBoundary_old30.txt", entries);
            Assert.Contains("Diagnostics/OculusGuardianLogs/GuardianBoundary_old40.txt", entries);
            Assert.DoesNotContain("Diagnostics/OculusGuardianLogs/GuardianBoundary_old50.txt", entries);
        }

        [Fact]
        public void DeadlockReportsAndTheirDumpsGoToTheirOwnFolder()
        {
            Fixture.Reset();
            // The deadlock flag nested under report still counts, and the dump with the same base
            // name follows the report into the deadlock folder.
            Fixture.WriteFile(Breakpad + "crash_dl.txt", "{\"report\": {\"is_deadlock_minidump\": true}}", 1);
            Fixture.WriteFile(Breakpad + "crash_dl.dmp", "MDMP", 1);
            // The string "False" leaves this report among the ordinary crash dumps.
            Fixture.WriteFile(Breakpad + "crash_no.txt", "{\"is_deadlock_minidump\": \"False\"}", 1);
            Fixture.WriteFile(Breakpad + "crash_no.dmp", "MDMP", 1);
            // A report that is not JSON is still archived as an ordinary crash report.
            Fixture.WriteFile(Breakpad + "crash_bad.txt", "not json", 1);
            // At 48 hours this report is past the cutoff, and neither folder is expected to hold
            // it.
            Fixture.WriteFile(Breakpad + "crash_old.txt", "{\"is_deadlock_minidump\": true}", 48);

            var entries = Fixture.Entries(Gather("--hoursToRetain", "24"));

            // Names are sorted because the assertions do not depend on the order of the zip
            // entries.
            Assert.Equal(new[] { "crash_dl.dmp", "crash_dl.txt" },
                entries.Where(e => e.StartsWith("Diagnostics/OculusDeadlockDumps/")).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal(new[] { "crash_bad.txt", "crash_no.dmp", "crash_no.txt" },
                entries.Where(e => e.StartsWith("Diagnostics/OculusCrashDumps/")).Select(Path.GetFileName).OrderBy(n => n));
        }

        [Fact]
        public void ZipNameIsGeneratedUnlessAnOutputNameIsGiven()
        {
            Fixture.Reset();
            var key = Registry.CurrentUser.CreateSubKey(@"Software\Oculus");
            // The prefix stored here is expected right before the machine name in the generated
            // file name.
            key.SetValue("LogGathererFileNamePrefix", "QA");
            try
            {
                Assert.Matches($"^Oculus_Logs_QA_{Environment.MachineName}_\\d{{8}}_\\d{{6}}\\.zip$", Path.GetFileName(Gather()));

                // The given name is used as it stands, with .zip added, and the zip is still
                // written to the Desktop.
                var zip = Gather("--outputFileName", "bug_1234");
                Assert.Equal(Path.Combine(Fixture.Desktop, "bug_1234.zip"), zip);
                Assert.True(File.Exists(zip));
            }
            finally
            {
                // The value is removed even when an assertion fails, so later gathers fall back to
                // the plain name.
                key.DeleteValue("LogGathererFileNamePrefix");
            }
        }

        [Fact]
        public void ACollectorThatThrowsLeavesTheZipWrittenWithoutIt()
        {
            Fixture.Reset();
            Fixture.WriteFile("Oculus/Service_throws.txt", "", 1);
            var log = new StringWriter();
            // Lumberjack is static, so every later log line in this test run also goes to this
            // StringWriter.
            Lumberjack.Initialise(() => log, "test");

            // dxdiag and msinfo32 do not exist here, so their collectors throw.
            var entries = Fixture.Entries(Gather("--fullGather"));

            // A failed collector is logged under its own name while the gather goes on.
            Assert.Contains("Gathering DXDiag Info failed", log.ToString());
            Assert.Contains("Gathering MSInfo32 failed", log.ToString());
            Assert.Contains("Diagnostics/OculusServiceLogs/Service_throws.txt", entries);
            // The zip is still written with the service log, but it holds no SystemInformation
            // entries from the collectors that failed.
            Assert.DoesNotContain(entries, e => e.StartsWith("SystemInformation/DXDiag") || e.StartsWith("SystemInformation/MSInfo32"));
        }
    }
}
