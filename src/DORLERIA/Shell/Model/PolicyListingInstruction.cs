/*
 * Lists a repository's retention policies: it resolves the actor and repository, asks the
 * repository's client service for a policy listing, stores the policies in Result and prints them,
 * or prints a notice when none come back.
 */
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using DRATAVEL.Data;

using Common;

using Security.Context;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("policy-list", "pl")]
    public class PolicyListingInstruction : InstructionModelAsync
    {

        /// <summary>
        /// All tokens are ignored; ActorUserName and Repository can only be set by callers.
        /// </summary>
        public static PolicyListingInstruction Parse(IEnumerable<string> tokens)
        {

            return new PolicyListingInstruction()
            {
            };
        }

        public string ActorUserName
        {
            get;
            set;
        }

        public IRepositoryLocator Repository
        {
            get;
            set;
        }

        public List<RetentionPolicyStatus> Result { get; private set; }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {

            var actor = ic.GetSecurity(ActorUserName);
            // An explicitly set Repository takes precedence over the context's default repository.
            var repository = Repository ?? ic.GetRepository();

            if (null == repository)
            {
                throw new ArgumentException("E5152-05: repository required.");
            }

            repository.GetRepositoryService<DRATAVEL.IBRIRORIOClient>(out var result, actor);

            var response = await result.Retain(new RetentionRequest
            {
                Action = RetentionAction.PolicyListing,
            });

            // Result is assigned before the null check, so a response without policies leaves it
            // null.
            this.Result = response.Policies;

            if (null != response.Policies)
            {
                ic.PrintPolicies(actor, response.Policies);
            }
            else
            {
                ic.Print("D4740-05: no retention policies found.", LogSeverity.unspecified);
            }

        }



    }
}
