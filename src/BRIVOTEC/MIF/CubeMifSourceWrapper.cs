/*
 * Adapts a CUBE component to IMISource so the generic MI framework can query it. The accessor
 * comes from CubeMifAccessorFactory on first query. The source parameters are derived on first
 * read from the component's kind: a management node with a non-blank label, a network adapter, or
 * a network node, each tagged CUBENET. Query delegates to the accessor and turns any exception
 * into a result carrying the wrapper's type name and the error summary.
 */
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;
using MIF;
using MIF.Data;
using Common;

namespace BRIVOTEC.MIF
{
    /// <summary>
    /// Wraps CUBE MI component accessors to act as a normal MI source.
    /// </summary>
    internal class CubeMifSourceWrapper : IMISource
    {
        // Fields
        private readonly Lazy<IMIComponentAccessor> _accessor;
        private readonly Lazy<MISourceParameters> _sourceparameters;

        // Properties
        public object Component { get; }
        public MISourceParameters SourceParameters => _sourceparameters.Value;
        protected IMIComponentAccessor Accessor => _accessor.Value;

        // Constructors
        public CubeMifSourceWrapper(object component)
        {
            Component = component ?? throw new ArgumentNullException(nameof(component));
            // Both values are lazy, so neither the factory lookup nor the key derivation runs
            // until first use.
            _sourceparameters = new Lazy<MISourceParameters>(ValidateSourceParameters);
            _accessor = new Lazy<IMIComponentAccessor>(ValidateAccessor);
        }

        // Methods
        public override string ToString()
        {
            return $"{GetType().Name}({Component?.ToString()})";
        }

        private MISourceParameters? ValidateSourceParameters()
        {
            // Branches are checked in order: a management node with a blank label falls through to
            // the adapter and node checks, and a component matching none gets null parameters.
            if (Component is INetworkManagementNode node && !string.IsNullOrWhiteSpace(node.Label))
            {
                MISourceParameters result = new MISourceParameters().WithTag("CUBENET");
                result.Key = node.Label.Trim();
                return result;
            }
            else if (Component is INetworkAdapter adapter)
            {
                // The network name is preferred over the local address, and with neither the key
                // is null; for example, name alpha gives key CUBENET_alpha.
                string? key = adapter.NetworkName ?? adapter.LocalAddress?.ToString();
                MISourceParameters result = new MISourceParameters().WithTag("CUBENET");
                result.Key = key != null ? $"CUBENET_{key}" : null;
                return result;
            }
            else if (Component is INetworkNode subnode)
            {
                string? key = subnode.Address?.ToString();
                MISourceParameters result = new MISourceParameters().WithTag("CUBENET");
                // Node keys are prefixed with the runtime type name, so type NodeType at address
                // addr gives NodeType_addr.
                result.Key = key != null ? $"{subnode.GetType().Name}_{key}" : null;
                return result;
            }
            else
            {
                return null;
            }
        }

        private IMIComponentAccessor ValidateAccessor()
        {
            return CubeMifAccessorFactory.GetAccessor(Component);
        }

        /// <summary>
        /// Logs only when condition is true, so callers can pass a flag instead of wrapping the
        /// call.
        /// </summary>
        public static void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                Log.Create(severity).WithHeader(message).WithData(data).Submit();
            }
        }

        public async Task<MIResult> Query(MIQuery query)
        {
            MIResult result;

            try
            {
                // The accessor is created here on first use, so a failure in the factory is also
                // caught below.
                result = await Accessor.Query(query);
            }
            catch (Exception e)
            {
                result = new() { Origin = GetType().Name, ErrorMessage = e.ToSummaryString() };
            }

            return result;
        }
    }
}
