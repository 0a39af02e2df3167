/*
 * Splits path segments into the last one, Name, and the preceding ones, Container; an empty
 * sequence means the root, with Name left null.
 */
using System.Collections.Generic;
using System.Linq;

namespace DORLERIA.Extensions
{
	public
	class	PathInfo
	{
		public				bool		IsRoot		{ get; }
		public				string		Name		{ get; }
		public				string[]	Container	{ get; }

		/// <summary>
		/// The name plus its containers: ["a","b","c"] gives Name "c", Container ["a","b"], Length
		/// 3; the root still gives 1.
		/// </summary>
		public				int			Length
									 =>	1
									  + Container.Length
									  ;
		public					PathInfo(IEnumerable<string> segments)
		{
			var				array			= segments.ToArray();
			var				count			= array.Length;

			if(0 < count)
			{
				Name					= array[count - 1];
				Container				= array.Take(count - 1).ToArray();
			}
			else
			{
				IsRoot					= true;
				Container				= new string[0];
			}
		}
	}
}
