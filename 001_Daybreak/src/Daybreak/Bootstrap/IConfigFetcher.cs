/*
 * Contract for asynchronously fetching the bootstrap configuration and per-application manifest
 * JSON.
 */
using System.Threading.Tasks;
using Daybreak.Bootstrap.Models;

namespace Daybreak.Bootstrap
{
    public interface IConfigFetcher
    {
        Task<BootstrapConfig> FetchConfig();
        Task<string> FetchManifestJson(Application app);
    }
}
