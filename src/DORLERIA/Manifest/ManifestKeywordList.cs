/*
 * Collects manifest keywords under normalized keys, in key order. Each key maps to the most
 * recently added keyword, so a repeated key keeps one entry.
 */
using DORLERIA.Converters;
using DORLERIA.Publications.Data;
using Common.Collections;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
namespace DORLERIA.Manifest
{
	public class ManifestKeywordList: IEnumerable<ManifestKeyword> 
	{
		readonly OrderedSet<string> _keywords;
		readonly Dictionary<string, ManifestKeyword> _infos;
		public int Count
		{
			get
			{
				return _keywords.Count;
			}
		}
		public IEnumerable<string> Keywords
		{
			get
			{
				return _keywords;
			}
		}
		public ManifestKeywordList()
		{
			_keywords = new OrderedSet<string>(StringComparer.InvariantCulture);
			_infos = new Dictionary<string, ManifestKeyword>(StringComparer.InvariantCulture);
		}
		public bool Add(ManifestKeyword keyword)
		{
			keyword = keyword ?? throw new ArgumentNullException(nameof(keyword));
			// Normalization depends on IsCaseSensitive, so texts differing only in case may share
			// one key.
			var key = AnchorDataConverter.NormalizeKeyword(keyword.Text, keyword.IsCaseSensitive);
			_keywords.Add(key);
			_infos[key] = keyword;
			// Returns true even when the key was already present.
			return true;
		}
		public void AddRange(IEnumerable<ManifestKeyword> enumerable)
		{
			foreach(var keyword in enumerable)
			{
				Add(keyword);
			}
		}
		public void Clear()
		{
			_keywords.Clear();
			_infos.Clear();
		}
		public IEnumerator<ManifestKeyword> GetEnumerator()
		{
			// Copies into a list so later Add or Clear calls do not disturb a running enumeration.
			return _keywords.Select(k=> _infos[k])
							.ToList()
							.GetEnumerator();
		}
		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
