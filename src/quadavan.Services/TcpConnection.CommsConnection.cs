using System;
using System.IO;
using quadavan.Configuration;
using quadavan.ServiceCore.Shared;

namespace quadavan.Services
{
    /// <summary>
    /// The members of ICommsConnection that the source's TcpConnection lacks.
    /// </summary>
    internal partial class TcpConnection
    {
        /// <summary>
        /// For a connection that opens its stream itself when started (UltraSyncConnection,
        /// TcpClientConnection).
        /// </summary>
        public TcpConnection(IServiceResourceManager serviceResourceManager, IAppConfigurationAccessor appConfigurationAccessor, int pId)
            : this(serviceResourceManager, appConfigurationAccessor, pId, null)
        {
        }

        /// <summary>
        /// The event worker (event.{n}.*, one per EventWorkerCount, started by EventService) that
        /// takes this controller's events: one controller always goes to the same worker, so its
        /// events are handled in order.
        /// </summary>
        public int WorkerId
        {
            get
            {
                var settings = _serviceResourceManager.GetServiceSettings() ?? new ServiceSettings();
                return ControllerId % Math.Max(1, settings.EventWorkerCount);
            }
        }

        public bool IsStopped()
        {
            return _commsState == PanelCommsState.Stopped;
        }

        /// <summary>
        /// A user of a NAC controller holds several access groups (MELLALIO) at once: its user
        /// record carries 16-bit door and floor group fields, where the other models carry one byte.
        /// </summary>
        public bool HasMultiMellalio()
        {
            return TcUtility.IsNACModel(_nodeType);
        }

        /// <summary>
        /// The panel access group of a user holding all these groups: their MELLALIO bits merged;
        /// null when none has bits.
        /// </summary>
        public long? GetGroupCodeA(IList<long?> groupBits)
        {
            long? code = null;
            foreach (var bits in groupBits)
            {
                if (bits != null)
                {
                    code = (code ?? 0) | bits.Value;
                }
            }
            return code;
        }
    }
}
