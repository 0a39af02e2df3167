/*
 * Describes a destination by key, scheme, kind, status and error, plus its location and management
 * domain ID.
 */
using System;
using Common;


namespace MIF.Data
{
	public class MIDestination
	{
		[MIF.Data.Attributes.MICellTemplate("segment-name")]
		public string Key;

		public string Scheme;
		public string Kind;

		[ColumnDescriptor(template:"generic-status",width:"100px")]
		public string Status;

		public Exception? Error;

		public string Location;
		public string ManagementDomainID;
	}
}
