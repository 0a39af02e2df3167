/*
 * Parses the replication-push command and pushes the replication to each repository it is given,
 * in the order the sequence yields them.
 */
using DORLERIA.FileSystems;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using System.Collections.Generic;

namespace DORLERIA.Shell.Model;

[CommandName("replication-push", "push")]
class ReplicationPushModel : ReplicationModel
{
	/// <summary>
	/// Fills a fresh instance through the base model's shared generic parser.
	/// </summary>
	public static ReplicationPushModel Parse(IEnumerable<string> tokens)
	{
		return Parse<ReplicationPushModel>(new ReplicationPushModel(), tokens);
	}

	public ReplicationPushModel() { }

	protected override void Execute(IInstructionContext ic, IFileSystemReplication replication,
		IEnumerable<IRepositoryLocator> repos)
	{
		// Push the replication to every provided repository.

		foreach (var repo in repos)
		{
			replication.Push(repo);
		}
	}
}
