/*
 * Sorts crash reports from the retention window into two zip folders. A first pass parses each
 * .txt report as JSON. When a report has an is_deadlock_minidump value of true, that report and
 * its same-named .dmp go to the deadlock folder and both paths are remembered. A second pass sends
 * every listed file not remembered there to the ordinary crash folder. A report that fails to
 * parse is treated as an ordinary crash.
 */
using GarvaVo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Xml;
using System.Xml.XPath;

namespace LGLite.Collectors
{
    class CrashDumpsCollector : BaseCollector
    {
        public override string Description => "Oculus Crash Dumps";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            // The cutoff is now minus HoursToRetain hours, so a value of 24 gives the same time
            // yesterday.
            List<FileInfo> crashDumps = LGUtils.GetOculusCrashDumps(DateTime.Now - new TimeSpan(0, flags.HoursToRetain, 0, 0));
            List<string> deadlockDumpFiles = new List<string>();

            foreach (FileInfo fInfo in crashDumps)
            {
                string filePath = fInfo.FullName;

                // The extension comparison is case-sensitive, so only reports ending in lowercase
                // .txt are parsed.
                if (fInfo.Extension == ".txt")
                {
                    try
                    {
                        // These are default quotas: a report too large or nested too deeply for
                        // them throws, and the catch below leaves it an ordinary crash.
                        XmlDictionaryReaderQuotas quotas = new XmlDictionaryReaderQuotas();

                        using (System.Xml.XmlDictionaryReader jsonReader = JsonReaderWriterFactory.CreateJsonReader(File.ReadAllBytes(filePath), quotas))
                        { 
                            System.Xml.Linq.XElement root = System.Xml.Linq.XElement.Load(jsonReader);
                            // The JSON is read as XML, so //is_deadlock_minidump finds the key at
                            // any nesting depth, and ToLower accepts both true and "True".
                            System.Xml.Linq.XElement jsonIsDeadlockDump = root.XPathSelectElement("//is_deadlock_minidump");
                            bool isDeadlockDump = jsonIsDeadlockDump != null && jsonIsDeadlockDump.Value.ToLower() == "true";

                            if (isDeadlockDump)
                            {
                                result.AddFile(fInfo.FullName, "Diagnostics/OculusDeadlockDumps");
                                deadlockDumpFiles.Add(fInfo.FullName);

                                // Example filePath: [REDACTED]/Diagnostics/OculusCrashDumps/2020-02-21-13-56-51-441/crash_2020-02-21-13-56-51-441_error_code_-1_pid_4316.txt
                                // Example binaryCrashFilePath: [REDACTED]/Diagnostics/OculusCrashDumps/2020-02-21-13-56-51-441/crash_2020-02-21-13-56-51-441_error_code_-1_pid_4316.dmp
                                string binaryCrashFilePath = System.Text.RegularExpressions.Regex.Replace(fInfo.FullName, ".txt$", ".dmp");

                                result.AddFile(binaryCrashFilePath, "Diagnostics/OculusDeadlockDumps");
                                deadlockDumpFiles.Add(binaryCrashFilePath);
                            }
                        }
                    }
                    catch (Exception)
                    { }
                }
            }

            // Add the rest of the crash dump files that didn't contain a deadlock dump.
            foreach (FileInfo fInfo in crashDumps)
            {
                if (!deadlockDumpFiles.Contains(fInfo.FullName))
                {
                    result.AddFile(fInfo.FullName, "Diagnostics/OculusCrashDumps");
                }
            }

            return result;
        }
    }
}
