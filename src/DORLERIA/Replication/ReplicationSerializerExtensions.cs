/*
 * Extension methods that write and read replication element tags as variable-length integers.
 * ReadTag casts any integer without checking, so an unknown value reaches the callers' default
 * cases and is rejected there.
 */
using

	System;
using

	System.IO;
using

	Common;
using

	DORLERIA.Replication.Data;
using

	DORLERIA.Streams.Serialization;

namespace

	DORLERIA.Replication;

static

	class ReplicationSerializerExtensions
{
	static public void WriteTag(this SerializationWriter writer, ReplicationElementTag tag)
	{
		writer.WriteVarInteger((int)tag);
	}

	static public ReplicationElementTag ReadTag (this SerializationReader reader)
	{
		return (ReplicationElementTag) (int) reader.ReadVarInteger();
	}
}
