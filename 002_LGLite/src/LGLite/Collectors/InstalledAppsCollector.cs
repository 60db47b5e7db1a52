/*
 * Walks every installed app, asks LGUtils for that app's log files and mirrors each file's folder,
 * taken relative to the purchased-apps root, under Diagnostics/InstalledSoftwareLogs.
 */
using GarvaVo;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace LGLite.Collectors
{
    public class InstalledAppsCollector : BaseCollector
    {
        public override string Description => "Installed Apps";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            
            List<string> installedAppList = SharedUtilities.GetInstalledAppList();

            foreach (string installedApp in installedAppList)
            {
                List<FileInfo> logsForApp = LGUtils.GetInstalledAppLogs(installedApp);

                foreach (FileInfo fi in logsForApp)
                {
                    int appInstallPathLength = SharedUtilities.GetInstalledOculusPurchasedAppsDir().Length;
                    // Cuts the root off by length. With root C:\Apps and a log in
                    // C:\Apps\Game\Logs, dest is \Game\Logs, which gives
                    // Diagnostics/InstalledSoftwareLogs\Game\Logs.
                    string dest = Path.GetDirectoryName(fi.FullName).Remove(0, appInstallPathLength);

                    result.AddFile(fi.FullName, "Diagnostics/InstalledSoftwareLogs" + dest);
                }
            }

            return result;
        }
    }
}
