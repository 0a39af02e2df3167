using System;
using System.Text;

namespace BRIVOTEC.Network.Physical
{
	/// <summary>
	/// These are small 'helper' classes that just facilitate various manipulation/presentation of the clmrecord data they
	/// wrap.
	/// </summary>
	internal static class FrameExtensions
	{
		public static string ToText(this FrameFlags flags)
		{
			var sb = new StringBuilder();

			foreach (FrameFlags ff in Enum.GetValues(typeof(FrameFlags))) {
				if ((ff & flags) != 0) {
					// Each set flag adds its first letter, e.g. flags named A and B both set give
					// "AB".
					sb.Append(ff.ToString()[0]);
				}
			}

			return sb.ToString();
		}
	}
}
