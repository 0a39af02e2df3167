/*
 * Builds change-set elements from the local file system. Directories become directory changes
 * nested under their parent, and files become file changes that carry the manager's shared content
 * object. Depth counts down by one per directory level, and the entries of a directory are visited
 * in sorted path order.
 */
using System;
using System.IO;
using System.Linq;

using DORLERIA.Changes;

using Common;

namespace DORLERIA.Local
{
    internal static class LocalFileSystemReader
    {
        public static void LoadLocalRecurse(IChangeContainer parent, string localpath, int maxdepth = Int32.MaxValue)
        {
            if (Directory.Exists(localpath))
            {
                // A maxdepth of 0 or below leaves a directory element empty; entries that are
                // neither a directory nor a file are skipped.
                if (maxdepth > 0)
                {
                    foreach (string child in Directory.GetFileSystemEntries(localpath).OrderBy(e => e))
                    {
                        if (Directory.Exists(child))
                        {
                            LoadLocalDirectory(parent, child, maxdepth);
                        }
                        else if (File.Exists(child))
                        {
                            LoadLocalFile(parent, child);
                        }
                    }
                }
            }
        }

        public static IChangeContainer LoadLocalSelf(IChangeContainer parent, string localpath)
        {
            if (Directory.Exists(localpath))
            {
                // Passing 1 makes the nested recurse run with 0, so the directory element is added
                // without children; Read fills them in afterwards.
                return LoadLocalDirectory(parent, localpath, maxdepth: 1);
            }
            else if (File.Exists(localpath))
            {
                return LoadLocalFile(parent, localpath);
            }

            return null;
        }

        public static IChangeContainer LoadLocalDirectory(IChangeContainer parent, string directory, int maxdepth = Int32.MaxValue)
        {
            directory = directory.TrimEnd(new[] { '/', '\\' });
            string name = Path.GetFileName(directory);
            // A root such as / has no file name left after trimming, so it is named $.
            name = String.IsNullOrEmpty(name) ? "$" : name;

            Change c = ChangeSetFactory.Directory(name).WithIncarnation(Directory.GetCreationTimeUtc(directory)).WithChangeTime(File.GetLastWriteTimeUtc(directory));
            parent.AddElement(c);

            LoadLocalRecurse(c, directory, maxdepth - 1);
            return c;
        }

        static IChangeContainer LoadLocalFile(IChangeContainer parent, string localpath)
        {
            // Content is null when CreateFileContent fails, and the file element is still added
            // without it.
            Change c = ChangeSetFactory.File(Path.GetFileName(localpath)).WithIncarnation(Directory.GetCreationTimeUtc(localpath)).WithChangeTime(File.GetLastWriteTimeUtc(localpath)).WithContent(CreateFileContent(localpath));

            parent.AddElement(c);
            return c;
        }

        /// <summary>
        /// Returns the manager's shared content for the path, so repeated reads of one file reuse
        /// one object while it is alive. Any failure, such as a file removed since the listing, is
        /// logged as a warning and yields null.
        /// </summary>
        public static object CreateFileContent(string fullpath)
        {
            try
            {
                return LocalStreamManager.Instance.GetContent(fullpath);
            }
            catch (Exception e)
            {
                Log.CreateWarning().WithHeader("E4424-22: failed to open file {0}: {1}", fullpath.Quote(), e.Message).
                    WithExceptionData(e).
                    Submit();
            }

            return null;
        }
    }
}
