/*
 * A mutable record of one collection publisher's replication status, with public fields that
 * callers fill in and no behaviour of its own.
 */
using

	System;
using

	System.Collections.Generic;

namespace

	DORLERIA.Replication.Data;
public class CollectionPublisherStatus
{
	public string			CollectionURI;
	
	public string			RepositoryURI;
	
	public byte[]			InstanceKey;

	public DateTime			LastReplicatedRTS;

	public DateTime			LastChangeRTS;

	public DateTime			LastReceivedAT;

	public bool				IsEnabled;

	public string			ErrorMessage;

	public ReplicatorState	State;

	public CollectionPublisherStatus()
	{
	}
}
