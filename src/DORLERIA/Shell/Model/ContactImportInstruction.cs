/*
 * Registers a caller-supplied user security context with the workspace reached through the
 * collection manager. There is no Parse, so User must be set directly; otherwise it throws
 * NotSupportedException.
 */
using DORLERIA.Collections;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using global::Security.Context;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("contact-import")]
    public class ContactImportInstruction : InstructionModelAsync
    {
        public ISecurityContext User { get; set; }

        public async override Task ExecuteAsync(IInstructionContext ic)
        {
            if (User != null)
            {
                await RegisterUser(ic, User);
            }
            else throw new System.NotSupportedException();
        }

        /// <summary>
        /// Resolves IWorkspace from ic.Collections as a service provider and returns its
        /// registration task.
        /// </summary>
        private Task RegisterUser(IInstructionContext ic, ISecurityContext security)
            => global::Common.ServiceProviderExtensions.GetService<IWorkspace>(ic.Collections).Register(security);
    }
}
