/*
 * Adds every manifest log file returned by LGUtils to the manifest logs folder in the zip, with no
 * time filter and no existence check of its own.
 */
using GarvaVo;
using System.IO;

namespace LGLite.Collectors
{
    public class CoreAppManifestsCollector : BaseCollector
    {
        public override string Description => "Core Manifests";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            foreach (FileInfo f in LGUtils.GetOculusManifestLogs())
            {
                result.AddFile(f.FullName, "Diagnostics/OculusManifestLogs");
            }

            return result;
        }
    }
}
