/*
 * Hands event logging and shutdown to the MarauderClient passed in, reads machine metadata once at
 * construction so it can be copied into event extras, and builds a map from the current user's
 * account and display names to placeholder tokens.
 */
using Daybreak.Win32;
using System;
using System.Collections.Generic;
using System.DirectoryServices.AccountManagement;
using System.Threading.Tasks;

using static Daybreak.Core.Lumberjack;

namespace Daybreak.Net
{
    public class Analytics
    {
        private MarauderClient _marauderClient;

        public Analytics(Networker networker, long AppId, string AccessToken, MarauderClient marauderClient)
        {
            SafeLog(Severity.Debug, "Initialising Analytics.");
            _lastWaterfallEventTime = DateTime.UtcNow;
            SafeLog(Severity.Debug, "Querying machine metadata.");
            // The metadata is gathered once here, and AddMachineAnalyticsInfoToExtra only reads
            // from it.
            _machineMetadata = new MachineMetadata();
            SafeLog(Severity.Spam, "Finished querying machine metadata.");
            _marauderClient = marauderClient;
        }

        /// <summary>
        /// The returned task is the client's Shutdown task.
        /// </summary>
        public Task Completion()
        {
            return _marauderClient.Shutdown();
        }

        public void LogEvent(string name, Func<Dictionary<string, object>> extra)
        {
            _marauderClient.LogEvent(name, extra);
        }

        /// <summary>
        /// Maps each name to a placeholder token, skipping names of three characters or fewer:
        /// "bob" is left out, while "alice" maps to "&lt;UserName&gt;". If any step throws, for
        /// example UserPrincipal.Current, the error is logged and the method returns whatever
        /// entries it added before the failure.
        /// </summary>
        public static Dictionary<string, string> BuildSubstitutions()
        {
            var subs = new Dictionary<string, string>();
            try
            {
                var username = Environment.UserName;
                if (username != null && username.Length > 3)
                {
                    subs[username] = "<UserName>";
                }
                var displayName = UserPrincipal.Current.DisplayName;
                if (displayName != null && displayName.Length > 3)
                {
                    subs[UserPrincipal.Current.DisplayName] = "<DisplayName>";
                }
            }
            catch (Exception e)
            {
                SafeLog(Severity.Error, $"Exception building substitutions!{Environment.NewLine}{e}");
            }
            return subs;
        }

        /// <summary>
        /// Overwrites any values the caller already put under these four keys.
        /// </summary>
        public void AddMachineAnalyticsInfoToExtra(Dictionary<string, object> extra)
        {
            extra["os"] = _machineMetadata.OS;
            extra["gpu"] = _machineMetadata.GPUs;
            extra["antivirus"] = _machineMetadata.AntiVirus;
            extra["vendor_id"] = _machineMetadata.VendorID;
        }

        private DateTime _lastWaterfallEventTime;
        private MachineMetadata _machineMetadata;
    }
}
