/*
 * Works out which retention requests would change anything, given the retentions that already
 * exist. Aggregate first passes the requests through ValidateParameters, which rebuilds each
 * policy name from the ticket's user and fills in an unspecified action. It then keeps Unretain
 * only for policies already present and Retain only for absent ones, and drops every other
 * request.
 */
using System.Collections.Generic;
using System.Linq;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Security;

namespace DRATAVEL.SQL
{
	public class RetentionAggregator
	{
		public static IEnumerable<RetentionParameters> Aggregate(IEnumerable<RetentionStatus> existing,
																 IEnumerable<RetentionParameters> requested, IAuthorizationTicket ticket,
																 RetentionAction defaultaction)
		{
			// ToDictionary throws when two existing entries share a PolicyName or when a name is
			// null.
			var statusmap = existing.ToDictionary((e) => e.PolicyName);
			List<RetentionParameters> changelist = new List<RetentionParameters>();
			// Normalizing happens before the lookup, so names are compared in their rebuilt form.
			// An empty or null request turns into one defaultaction request on the user's own policy.
			requested = ValidateParameters(requested, ticket, defaultaction);
			// Example: with existing policy A, the requests Retain A and Unretain B are dropped,
			// while Unretain A and Retain B are kept with their resolved action.
			foreach (RetentionParameters r in requested)
			{
				var action = r.ActionCode == RetentionAction.Unspecified ? defaultaction : r.ActionCode;
				if (statusmap.TryGetValue(r.PolicyName, out var status))
				{
					if (action == RetentionAction.Unretain)
					{
						r.ActionCode = action;
						changelist.Add(r);
					}
				}
				else if (action == RetentionAction.Retain)
				{
					r.ActionCode = action;
					changelist.Add(r);
				}
			}
			return changelist;
		}
		public static IEnumerable<RetentionParameters> ValidateParameters(IEnumerable<RetentionParameters> requested, IAuthorizationTicket ticket, RetentionAction action = RetentionAction.Retain)
		{
			// requested is enumerated twice, once by Count and once by the loop, so it must yield
			// the same items each time. Because this is an iterator, none of it runs until the
			// result is enumerated.
			if (requested == null || requested.Count() == 0)
				yield return new RetentionParameters { PolicyName = PolicyNameConverter.BuildPolicyName(ticket.UserName, null), ActionCode = action };
			else
				foreach (var r in requested)
				{
					PolicyNameConverter.ExtractPolicyName(ticket.UserName, r.PolicyName, out var owner, out var code);
					yield return new RetentionParameters { PolicyName = PolicyNameConverter.BuildPolicyName(owner, code), ActionCode = r.ActionCode == RetentionAction.Unspecified ? action : r.ActionCode};
				}
		}
	}
}
