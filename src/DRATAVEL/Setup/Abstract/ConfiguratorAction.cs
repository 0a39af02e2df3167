/*
 * Runs one setup step with the configurator it belongs to. WithConfigurator attaches the
 * configurator and returns the same instance, so a call such as
 * action.WithConfigurator(c).Execute() works. Execute checks that attachment and then hands over
 * to the derived ExecuteOverride.
 */
using System;
using System.Threading.Tasks;
using Common;
using DORLERIA;
using DORLERIA.Shell.Abstract;
using DRATAVEL.Configuration;
using DRATAVEL.Diagnostics;

namespace DRATAVEL.Setup.Abstract
{
    /// <summary>
    /// One step the setup runs on behalf of the administrator (a certificate request, a service installation, ...),
    /// working on the configurator's parameters and state.
    /// </summary>
    internal abstract class ConfiguratorAction
    {
        /// <summary>
        /// This must be set before Execute is called.
        /// </summary>
        public IConfiguratorToAction Configurator { get; set; }

        /// <summary>
        /// P is read through to the configurator on each access, so the action always sees the
        /// configurator's current parameters.
        /// </summary>
        protected CUBEConfigurationParameters P => Configurator.P;

        protected IRepositoryLocator Repository => Configurator.Repository;

        protected virtual bool Verbose => ClassTrace.IsTraceEnabled(typeof(DRATAVELConfiguratorTraceFlag));

        public override string ToString() => GetType().Name;

        public ConfiguratorAction WithConfigurator(IConfiguratorToAction configurator)
        {
            Configurator = configurator;
            return this;
        }

        public Task Execute()
        {
            // Execute is not async, so this exception is thrown directly at the caller instead of
            // being stored in a returned task.
            if (Configurator == null)
            {
                throw new InvalidOperationException("E5003-42: setup action [" + this + "] has no configurator.");
            }
            Trace(Verbose, "M5003-43: running ...");
            // The derived task is returned unawaited, so its failures reach whoever awaits
            // Execute.
            return ExecuteOverride();
        }

        protected abstract Task ExecuteOverride();

        /// <summary>An instruction context of the configurator's shell, for running shell instructions.</summary>
        protected IInstructionContextHolder CreateIC() => Configurator.Shell.CreateInstructionContext();

        protected void Trace(bool condition, string message, params object[] data)
        {
            Trace(condition, LogSeverity.debug, message, data);
        }

        protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition)
            {
                // The format "[{0,-30}]" left-aligns the action's class name in a 30-character
                // field.
                Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
            }
        }
    }
}
