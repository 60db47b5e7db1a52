/*
 * Adds Editor.log from the Unity Editor app-data directory under "Diagnostics/UnityEditor/Logs".
 * Nothing here checks first that the file exists, and the time window is not applied.
 */
using System;
using System.IO;

using GarvaVo;

namespace LGLite.Collectors
{
    public class UnityEditorLogsCollector : BaseCollector
    {
        public override String Description { get { return "Unity Editor Logs"; } }

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            string editorLog = Path.Combine(SharedUtilities.GetUnityEditorAppDataDir(), "Editor.log");
            result.AddFile(editorLog, "Diagnostics/UnityEditor/Logs");

            return result;
        }
    }
}
