/*
 * OnStart runs Work, which registers the collection's protection key through RegisterCPK and
 * reports whether the repository is writable. The monitor status request is started first and
 * awaited only at the end, so it overlaps with key acquisition. The key comes from group
 * membership when the group security service reports the member available, and otherwise from
 * collection security. If neither path registers a key, the bind fails with
 * ProtectionKeyUnavailableException. Complete either logs and forwards the failure or stores the
 * result.
 */
using

	System;
using

	System.Security.Cryptography;
using

	System.Threading;
using

	System.Threading.Tasks;

using

	System.Collections.Generic;

using

	Common;

using

	DORLERIA.Security;
using

	DORLERIA.Replication.Data;
using

	DORLERIA.Replication.Abstract;
using

	DORLERIA.Exceptions;
using

	DORLERIA.Security.Data;
using

	DORLERIA.Repositories;
using

	DORLERIA.Repositories.Data;
using

	Security;
using

	DORLERIA.Diagnostics;

namespace

	DORLERIA.Replication.IO;
///
/// <summary>
/// Replicator initialization. We are trying to figure out what our
/// protection keys are and other basic administrative details.
/// 
/// </summary>
class ReplicationBindTask
	
	:ReplicationTask <ReplicationBindResult> 

{
	public bool							AllowCreate { get; private set; }

	public	ReplicationBindTask			(
											IReplicatorContext context
										)
		
		:base (context)
	{
	}

	public ReplicationBindTask WithAllowCreate (bool allow)
	{
		AllowCreate = allow;
		return this;
	}

	protected override void OnStart()
	{
		Work().ContinueWith(Complete);
	}
	
	async Task<ReplicationBindResult>
	Work ()
	{
		var result		= new ReplicationBindResult();
		var monitor		= RC.WSBUS?.TryGetService <IRepositoryMonitor> ();

		// Without a monitor service, a status with owner general access is built locally, so the
		// CanWrite check below always has a status to read.
		var mtask		= monitor == null?Task.Factory.StartNew(() => new RepositoryMonitorStatus
					{
						Session = new RepositorySessionStatus { GeneralAccess = "owner" }
					}
				)
				: monitor.GetMonitorStatus(Repository, Security);

		var gmstatus = await TryAcquireGroupMember();

		// A null status, from a missing group service, or one that is not available falls through
		// to collection security.
		if (gmstatus?.IsAvailable ?? false)
		{
			RC.RegisterCPK(gmstatus.ProtectionKeys);

			await RegisterGroupCertificate(gmstatus);
		}
		else
		{
			var security = await TryAcquireCollectionSecurity();

			if (security !=  null)
			{
				Warning (Verbose, $"M4707-19: using collection security [{security}] ...");

				RC.RegisterCPK(await security.GetProtectionKeys());
			}
		}

		// Checked after both branches because neither one is sure to register a key; for example,
		// collection security returns null when its file is not found.
		if (!RC.IsCPKAvailable)
		{
			Warning(true, $"E4539-15: collection {RC.CollectionURI.Quote()} protection key unavailable on repository {Repository.Location.Quote()}.", ObjectDebugFormatter.ToDebugString(new
				{
					Disposition	= gmstatus?.Disposition,
					UserName	= RC.Security?.UserName
				}));

			throw new ProtectionKeyUnavailableException($"E4539-15: collection protection key unavailable.");
		}

		result.Manifest =  new CollectionManifestPublication
			{
				CollectionURI = RC.CollectionURI,
			}
			
			.WithRepositoryBinding(RC.Repository.Location);

		// Awaited only here so the monitor query runs alongside key acquisition; a fault in it
		// propagates out of Work and fails the bind.
		var ms = await mtask;

		result.IsWritable = ms.CanWrite();

		return result;
	}
	
	async Task RegisterGroupCertificate (IGroupMemberStatus gmstatus)
	{
		await GroupCertificateSupplier.RegisterGroupCertificate (Repository, RC.Security, gmstatus.EncodedGMC);
	}

	async Task<IGroupMemberStatus> TryAcquireGroupMember ()
	{
		IGroupMemberStatus result = null;

		// A null WSBUS counts as no service through ?? false and leads to the warning and a null
		// result.
		if (RC.WSBUS?.TryGetService <IGroupSecurityFactory> (out var groupsec) ?? false)
		{
			result = await 
				groupsec.GetGroupMapper
				(
					RC.CollectionURI,
					RC.Repository,
					RC.Security
				).
				GetMemberStatus();
		}
		else
		{
			Warning (true, $"W4539-04: group security mapper service unavailable.");
		}
	
		return result;
	}

	async Task<ICollectionSecurity> TryAcquireCollectionSecurity()
	{
		try
		{
			return await DORLERIASecurityOperations.AcquireCollectionSecurity
													(
														Security,
														RC.CollectionURI,
														RC.Repository,
														AllowCreate
													);
		}
		catch (System.IO.FileNotFoundException)
		{
			// A missing file means no collection security rather than an error; any other
			// exception propagates and fails the bind.
			return null;
		}
	}

	void Complete(Task<ReplicationBindResult> t)
	{
		if (t.Exception is not null)
		{
			// The pruned exception from the aggregate is both logged and passed to SetComplete.
			var p = t.Exception.PruneToSignificant();

			Warning(ShowWarnings, $"W4501-05: DORLERIA replication bind " + Repository?.Location?.Quote() + " failed [" + p.GetType().Name + "]: " + p.Message, p);

			SetComplete(p);
		}
		else
		{
			// Result is assigned before SetComplete so that it is already in place when completion
			// is signalled.
			this.Result = t.Result;

			SetComplete(null);
		}
	}
}
