/*
 * Adds the single DXDiag output file whose path LGUtils returns to SystemInformation/DXDiag. If
 * that call throws, only this collector's result is lost.
 */
namespace LGLite.Collectors
{
    public class DXDiagCollector : BaseCollector
    {
        public override string Description => "DXDiag Info";

        protected override CollectorResult Collect(Flags flags)
        {
            CollectorResult result = new CollectorResult();

            string dxDiag = LGUtils.GetDXDiagInformation();

            result.AddFile(dxDiag, "SystemInformation/DXDiag");

            return result;
        }
    }
}
