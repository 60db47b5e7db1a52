/*
 * Gathers a snapshot of the machine (environment variables, running processes, drivers, services,
 * startup programs, plug-and-play devices and audio devices) into plain-text files in the current
 * run's temp directory, and registers each file under "SystemInformation" in the returned
 * CollectorResult. Each section gets its data from LGUtils, writes a space-padded table with a
 * StreamWriter, and calls AddFile only after the writer's using block has closed the file.
 * Sections are independent: an exception inside one section's try block is swallowed, that file is
 * not registered, and the later sections still run.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace LGLite.Collectors
{
    public class SystemInfoCollector : BaseCollector
    {
        public override String Description { get { return "System Information"; } }

        /// <summary>
        /// Returns a single result holding whichever of the seven files were written without an
        /// exception; the section order only sets the order of the AddFile calls.
        /// </summary>
        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            // This call and the later LGUtils data calls sit outside their try blocks, so an
            // exception they raise is not caught by this method.
            Dictionary<String, String> envVariables = LGUtils.GetEnvironmentVariables();

            List<List<String>> runningProcesses;
            List<List<String>> drivers;
            List<List<String>> services;
            Dictionary<String, String> startupPrograms;
            Dictionary<String, List<List<String>>> pnpDevices;
            List<Dictionary<String, String>> audioDevices;

            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "EnvironmentVariables.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // "{0, -30}" left-aligns the value in a 30-character field: "Name:" (5
                    // characters) gets 25 trailing spaces, so "Value:" starts at column 31. Longer
                    // keys are not cut, so on that line they push the value column to the right.
                    String colTitles = String.Format("{0, -" + 30 + "}", "Name:") + "Value:";
                    stream.WriteLine(colTitles);
                    stream.WriteLine("");

                    foreach (KeyValuePair<String, String> envVar in envVariables)
                    {
                        String curLine = String.Format("{0, -" + 30 + "}", envVar.Key) + envVar.Value;
                        stream.WriteLine(curLine);
                    }

                    stream.Close();
                }
                // This line is reached only after the using block has disposed the writer, so the
                // file is flushed before it is registered; if any write threw, the line is skipped
                // and the file is left out.
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            runningProcesses = LGUtils.GetRunningProcesses();
            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "RunningProcesses.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // Rows are written field by field in list order, each padded to 50 characters,
                    // so they line up under these headers only if each inner list holds name, PID
                    // and parent PID in that order.
                    String titles = String.Format("{0, -" + 50 + "}", "Process Name") + String.Format("{0, -" + 50 + "}", "PID") + String.Format("{0, -" + 50 + "}", "Parent PID");
                    stream.WriteLine(titles);

                    foreach (List<String> processInfo in runningProcesses)
                    {
                        foreach (String info in processInfo)
                        {
                            // The format overload of Write pads one field and adds no newline; the
                            // WriteLine("") after the inner loop ends the row.
                            stream.Write("{0, -" + 50 + "}", info);
                        }
                        stream.WriteLine("");
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            drivers = LGUtils.GetSystemDrivers();
            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "SystemDrivers.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // Each row has as many 80-wide fields as its inner list, and nothing checks
                    // that count against these five headers.
                    string titles = String.Format("{0, -" + 80 + "}", "Name")
                        + String.Format("{0, -" + 80 + "}", "Description")
                        + String.Format("{0, -" + 80 + "}", "Path")
                        + String.Format("{0, -" + 80 + "}", "State")
                        + String.Format("{0, -" + 80 + "}", "Status");
                    stream.WriteLine(titles);

                    foreach (List<String> info in drivers)
                    {
                        foreach (String driver in info)
                        {
                            stream.Write("{0, -" + 80 + "}", driver);
                        }
                        stream.WriteLine("");
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            services = LGUtils.GetServices();
            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "Services.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // Service rows use the same scheme with 70-character fields under four
                    // headers.
                    string titles = String.Format("{0, -" + 70 + "}", "Display Name")
                        + String.Format("{0, -" + 70 + "}", "Name")
                        + String.Format("{0, -" + 70 + "}", "State")
                        + String.Format("{0, -" + 70 + "}", "Path");
                    stream.WriteLine(titles);

                    foreach (List<String> info in services)
                    {
                        foreach (String service in info)
                        {
                            stream.Write("{0, -" + 70 + "}", service);
                        }
                        stream.WriteLine("");
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            startupPrograms = LGUtils.GetStartupPrograms();
            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "StartupPrograms.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // Unlike the environment-variable file, no blank line follows this header.
                    String colTitles = String.Format("{0, -" + 60 + "}", "Name:") + "Command:";
                    stream.WriteLine(colTitles);

                    foreach (KeyValuePair<String, String> startupProgram in startupPrograms)
                    {
                        String curLine = String.Format("{0, -" + 60 + "}", startupProgram.Key) + startupProgram.Value;
                        stream.WriteLine(curLine);
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            pnpDevices = LGUtils.GetPnPDevices();
            try
            {
                // The titles are built before the file is opened, so an exception here means no
                // file is created for this section.
                String titles = String.Format("{0, -" + 115 + "}", "Name")
                        + String.Format("{0, -" + 115 + "}", "PNPDeviceID")
                        + String.Format("{0, -" + 115 + "}", "Status");
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "PnPDevices.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    stream.WriteLine(titles);
                    stream.WriteLine("");

                    // Indexing throws KeyNotFoundException if "bad" or "good" is absent; the catch
                    // below swallows it, and the partly written file is not registered. Entries
                    // under "bad" are written first, above those under "good".
                    foreach (List<String> curDevice in pnpDevices["bad"])
                    {
                        foreach (String deviceCaption in curDevice)
                        {
                            stream.Write("{0, -" + 115 + "}", deviceCaption);
                        }
                        stream.WriteLine("");
                    }

                    // Two blank lines separate the "bad" block from the "good" block.
                    stream.WriteLine("");
                    stream.WriteLine("");
         
                    foreach (List<String> curDevice in pnpDevices["good"])
                    {
                        foreach (String deviceCaption in curDevice)
                        {
                            stream.Write("{0, -" + 115 + "}", deviceCaption);
                        }
                        stream.WriteLine("");
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            audioDevices = LGUtils.GetAudioDevices();
            try
            {
                String fileName = Path.Combine(LGUtils.GetCurrentRunTempDir(), "AudioDevices.txt");
                using (StreamWriter stream = new StreamWriter(fileName))
                {
                    // This file has no header: each device becomes a block of "Key: Value" lines
                    // in the dictionary's enumeration order, followed by a blank line.
                    foreach (Dictionary<string, string> device in audioDevices)
                    {
                        foreach (KeyValuePair<string, string> deviceInfo in device)
                        {
                            stream.WriteLine("{0}: {1}", deviceInfo.Key, deviceInfo.Value);
                        }

                        stream.WriteLine("");
                    }

                    stream.Close();
                }
                result.AddFile(fileName, "SystemInformation");
            }
            catch (Exception) { /* failure to gather is non fatal */ }

            return result;
        }
    }
}
