/*
 * Entry point that parses flags, asks a local service over IPC for an auth token and a bug
 * description, then runs either the window or a one-shot gather. With no arguments it opens the
 * window, where the user picks options and can submit. With any argument it gathers using the
 * parsed flags and optionally uploads the zip. IPC replies arrive through callbacks that store
 * into static fields read by both modes, and the connector is destroyed once the chosen mode
 * returns. Exit code is 0 on success and 1 on a null flag parse or any exception from the mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using Daybreak.Core;
using Daybreak.IPC;
using LGLite;
using LGLite.IPC;
using Newtonsoft.Json;

namespace LGLite
{
    internal class Program
    {
        /// <summary>
        /// Passing -1 to AttachConsole attaches to the launching process's console, so output is
        /// visible when started from a command prompt.
        /// </summary>
        private const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>
        /// Default bug category; background mode uses it only when no category flag is given, the
        /// UI always.
        /// </summary>
        private static string SkylineUserBugsCategory = "263779737406504";
        /// <summary>
        /// Null until the token callback succeeds; it enables UI submission, and background
        /// auto-submit requires it.
        /// </summary>
        private static string AuthToken = null;
        /// <summary>
        /// When set, it takes precedence over the description flag in background uploads; the UI
        /// sends the typed reason instead.
        /// </summary>
        private static string DescriptionOverride = null;
        /// <summary>
        /// Stays null in background mode, so the token callback's dispatch to the window is skipped
        /// there.
        /// </summary>
        private static Application application = null;
        private static LogGathererWindow window = null;
        private static Flags flags = null;

        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int dwProcessId);

        /// <summary>
        ///     Main entrypoint of the executable
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            AttachConsole(ATTACH_PARENT_PROCESS);
            // The log writer appends to a file under the local application data folder.
            Lumberjack.Initialise(() =>
                    new StreamWriter(
                        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Oculus",
                            "PriveNo.log"),
                        true),
                "1.16.0.0");

            // Logs unhandled exceptions as fatal before the process goes down.
            AppDomain.CurrentDomain.UnhandledException += (sender, eventArgs) =>
                Lumberjack.Log(Lumberjack.Severity.Fatal, $"Unhandled exception!{Environment.NewLine}{eventArgs.ExceptionObject}");
            Lumberjack.Log(Lumberjack.Severity.Info, $"Command line arguments: [{string.Join(", ", args)}]");

            // Prepare input flags
            flags = Flags.Parse(args);

            // A null parse result exits with code 1 before any IPC request is made.
            if (flags == null)
                return 1;

            var conn = new LogGathererIPCConnector();
            // The callback can run at any time: a token that arrives before the window exists is
            // picked up by StartUIMode, and a later one is applied here on the UI thread.
            conn.RequestToken((sent, received, err) =>
            {
                if (err != null)
                {
                    Lumberjack.Log(Lumberjack.Severity.Warning, "Error connecting to OAF");
                    return;
                }

                AuthToken = (received.payload as RecvPlainStringInnerData).value;
                Lumberjack.Log(Lumberjack.Severity.Info, "Got auth token from OAF");
                application?.Dispatcher.Invoke(() => { window.MainPanel.EnableDirectSubmission(); });
            });
            conn.RequestDescription((sent, received, err) =>
            {
                if (err != null)
                {
                    Lumberjack.Log(Lumberjack.Severity.Warning, "Error connecting to OAF");
                    return;
                }

                DescriptionOverride = (received.payload as RecvPlainStringInnerData).value;
                Lumberjack.Log(Lumberjack.Severity.Info, "Got description from OAF: " + DescriptionOverride);
            });

            var exitStatus = true;

            try
            {
                // Any argument at all selects background mode; with none, the window runs.
                if (args.Length == 0)
                    StartUIMode();
                else
                    StartBackgroundMode();
            }
            catch (Exception e)
            {
                Lumberjack.Log(Lumberjack.Severity.Error, $"Error running log gatherer: {e}\n");
                exitStatus = false;
            }
            finally
            {
                // Runs whether the mode returned or threw, so the IPC connector is torn down
                // before exit.
                conn.Destroy();
            }

            if (!exitStatus)
                return 1;

            return 0;
        }

        private static void StartBackgroundMode()
        {
            var logGatherer = new LogGatherer(flags);
            var zipFilepath = logGatherer.Run();
            Dictionary<string, string> metadata = null;
            // Uploads only when a zip path came back and AutoSubmit is set; a token that has not
            // arrived by now fails the run with exit code 1.
            if (zipFilepath != null && flags.AutoSubmit)
            {
                if (AuthToken == null)
                    throw new Exception("Cannot upload bug report due to missing auth token");

                var category = flags.FlytrapCategory != null ? flags.FlytrapCategory : SkylineUserBugsCategory;
                // Description order is the IPC override, then the description flag, then fixed
                // text; metadata is always null here.
                BugUploader.UploadBugReport(zipFilepath, DescriptionOverride ?? flags.Description ?? "Log Gatherer Bug report", AuthToken, category, metadata);
                try
                {
                    // The zip is deleted only after the upload returns; a failed delete is logged
                    // and leaves the exit code unchanged.
                    File.Delete(zipFilepath);
                }
                catch (Exception e)
                {
                    Lumberjack.Log(Lumberjack.Severity.Warning, "Error deleting zip file: " + e);
                }
            }
        }

        private static void StartUIMode()
        {
            // Explicit shutdown mode keeps the application alive until Shutdown, which
            // OnWindowClosing calls.
            application = new Application {ShutdownMode = ShutdownMode.OnExplicitShutdown};
            window = new LogGathererWindow();
            window.Closing += OnWindowClosing;

            // Handles a token that arrived before the window existed; later tokens go through the
            // callback in Main.
            if (AuthToken != null)
                window.MainPanel.EnableDirectSubmission();

            string filePath = null;

            window.MainPanel.Go += async (sender, arguments) =>
            {
                window.MainPanel.DisableControls();
                // UI choices overwrite the parsed flags just before the gatherer reads them.
                flags.HoursToRetain = window.MainPanel.HoursToRetain;
                flags.FullGather = window.MainPanel.IsFullLogs;
                flags.CollectUnityUnrealLogs = window.MainPanel.CollectUnityUnrealLogs;
                var gatherer = new LogGatherer(flags);
                // Raised on the worker thread that runs the gather, so progress is marshalled to
                // the UI thread through the dispatcher.
                gatherer.ProgressChanged += (s, progressArgs) =>
                {
                    application.Dispatcher.Invoke(() =>
                    {
                        window.MainPanel.SetProgress(progressArgs.Done, progressArgs.Total);
                    });
                };
                try
                {
                    // The gather runs on the thread pool, and after the await execution resumes on
                    // the UI thread, so the panel calls that follow need no dispatcher.
                    filePath = await Task.Run(() => gatherer.Run());

                    if (window.MainPanel.SubmitLogs)
                    {
                        try
                        {
                            // Shows a full bar during the upload, since the gather's own reports
                            // stop one step short of total.
                            window.MainPanel.SetProgress(1, 1);
                            window.MainPanel.SetStatusText("Uploading ...");
                            var reason = window.MainPanel.Reason;
                            // The reason is read on the UI thread before the background upload;
                            // the default category is used regardless of flags.
                            await Task.Run(() => BugUploader.UploadBugReport(filePath, reason, AuthToken, SkylineUserBugsCategory, null));
                            window.MainPanel.SetStatusText("Successfully uploaded bug report");

                            // The delete runs only after a successful upload, so a failed one
                            // keeps the zip; its error replaces the earlier status text.
                            try
                            {
                                File.Delete(filePath);
                            }
                            catch (Exception e)
                            {
                                window.MainPanel.SetStatusText("Error deleting generated zip file after successful upload: " + e);
                            }
                        }
                        catch (Exception e)
                        {
                            window.MainPanel.SetStatusText("Error uploading bug report: " + e);
                        }
                    }
                    else
                    {
                        window.MainPanel.SetStatusText("Zip file generated: " + filePath +
                                                       " (double click to open in explorer)");
                        window.MainPanel.SetStatusOnDoubleClick(() =>
                        {
                            // Opens Explorer with the generated zip selected.
                            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + filePath + "\"");
                        });
                    }
                }
                catch (Exception ex)
                {
                    window.MainPanel.SetStatusText("Error generating zip file: " + ex);
                }

                // Runs after success or failure and removes the progress elements.
                window.MainPanel.HideProgress();
            };

            application.Run(window);
        }

        private static void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Needed because OnExplicitShutdown otherwise keeps the process running after the
            // window closes.
            Application.Current.Shutdown();
        }
    }
}
