namespace Common;

using System.Linq;

public static class PathBuilderExtensions
{
    /// <summary>
    /// The names of a path, as PathBuilder.Parse gives them.
    /// </summary>
    public static string[] SplitPath(this string path) => PathBuilder.Parse(path).ToArray();
}
