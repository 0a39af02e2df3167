/*
 * Lists a record's columns with a type identifier; a null RecordType marks the descriptor as
 * untyped.
 */
using System;
using System.Collections.Generic;


namespace MIF.Data.RecordSets
{
	public class MIRecordDescriptor
	{
		public  string                TypeIdentifier;
		public  List<MIColumn>        Fields;

		public System.Type? RecordType;
	}
}
