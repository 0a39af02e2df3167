using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using global::MIF;
using global::MIF.Monitor;

namespace BRIVOTEC.MIF {

    /// <summary>
    /// Converts and dispatches requests to a <see cref="CubeMifClient"/> as
    /// node service.
    /// </summary>
    public class CubeMifHostService : MIFNetworkServiceBase {

        /// <summary>
        /// See <see cref="INetworkService.Scope"/>.
        /// </summary>
        public override BindScope Scope => BindScope.Default;

        /// <summary>
        /// Default class constructor.
        /// </summary>
        /// <param name="adapter">Network adapter reference.</param>
        public CubeMifHostService(INetworkAdapter adapter) : base(adapter) {
        }

        /// <summary>
        /// Overridden to return a <see cref="MINamedPipeEnumerator"/>.
        /// </summary>
        /// <returns>Source pointer.</returns>
        override protected IMISource AcquireSource() {
            // The enumerator is populated before it is returned, so the service holds a filled
            // source from the start.
            var anp=new MINamedPipeEnumerator(null,null);
            anp.Populate();
            return anp;
        }
    }
}
