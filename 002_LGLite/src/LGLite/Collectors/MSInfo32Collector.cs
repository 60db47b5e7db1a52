/*
 * Adds the one system-information report file whose path LGUtils returns to
 * SystemInformation/MSInfo32. If that call throws, only this collector's result is lost.
 */
using GarvaVo;

namespace LGLite.Collectors
{
    public class MSInfo32Collector : BaseCollector
    {
        public override string Description => "MSInfo32";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            result.AddFile(LGUtils.GetMSInfo32Information(), "SystemInformation/MSInfo32");

            return result;
        }
    }
}
