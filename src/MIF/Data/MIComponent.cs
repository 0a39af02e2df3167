/*
 * Describes a component by key, type identifier, tags and class, with display hints on key,
 * identifier and tags.
 */
using System.Collections.Generic;
using Common;
using MIF.Data.Attributes;
using Newtonsoft.Json;

namespace MIF.Data
{
	public class MIComponent
	{
		[MICellTemplate("segment-name")]
		public string Key;

		[MIColumnHidden]
		public string TypeIdentifier;

		[MICellTemplate("tag-list")]
		public List<string>? Tags;

		public string ComponentClass;
	}
}
