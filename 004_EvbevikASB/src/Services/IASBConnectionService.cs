using Evbevik.Common.Services;
using System.Threading.Tasks;
using Evbevik.ASB;
using Evbevik.Common;

namespace Evbevik.ASB.Services
{
    /// <summary>
    /// Per-namespace connection management.
    /// </summary>
    public interface IASBConnectionService
    {
        /// <summary>
        /// Closes opened connections to the service (it depends on the service realization,
        /// but typically let client to establish new connections).
        /// </summary>
        void Close(ASBMachineItem machine);

        /// <summary>
        /// Returns tier of the service. Much like the connection pools, some features like sessions
        /// don't work on the basic tier, so we need to warn user before trying it.
        /// </summary>
        Task<ASBTier> GetASBTierASync(ASBMachineItem machine);
    }
}
