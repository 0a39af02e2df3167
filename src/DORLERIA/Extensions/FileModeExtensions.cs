/*
 * Reports whether a FileMode can create a file: true for CreateNew, Create, OpenOrCreate and
 * Append.
 */
using System.IO;

namespace DORLERIA.Extensions
{
	public static class FileModeExtensions
	{
		public static bool ShouldCreateNewFile (this FileMode mode)
		{
			return mode switch
			{
				FileMode.CreateNew=> true,
				FileMode.Create=> true,
				FileMode.OpenOrCreate=> true,
        FileMode.Append=>true,
        _=> false
			};
		}
	}
}
