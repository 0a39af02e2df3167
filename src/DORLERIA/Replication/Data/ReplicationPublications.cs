/*
 * These classes hold the data of replication publications: a collection manifest, a change-set
 * publication and a change-set status. Only the manifest has behaviour, a fluent method that adds
 * repository URIs after an object initializer.
 */
using

	System;
using

	System.Linq;
using

	System.Collections;
using

	System.Collections.Generic;
using

	static

	DORLERIA.Replication.Data.ReplicationElementTag;

namespace

	DORLERIA.Replication.Data;

public class CollectionManifestPublication
{
	public string				CollectionURI;

	public string				DisplayName;

	public List<string>			Repositories;

	public DateTime				PublicationTime;

	public CollectionManifestPublication WithRepositoryBinding (string uri)
	{
		// The list is created on first use, so a manifest built without Repositories can still be
		// bound; duplicate URIs are not checked and are simply appended.
		this.Repositories = this.Repositories?? new List<string> ();

		this.Repositories.Add (uri);

		return this;
	}
}

public class ChangeSetPublication
{
	public object				Sender;

	public string				ChangeSetIdentifier;

	public DateTime				ChangeSetTime;

	public byte[]				EncodedLocator;
		
	public string				Author;

	public DateTime				PublicationTime;

	public string				ContentType;
}

public class ChangeSetStatus
{
	public string		ChangeSetIdentifier;

	public DateTime		ChangeSetTime;

	public string		Author;
}
