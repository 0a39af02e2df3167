using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Common
{
    /// <summary>
    /// The assemblies of the process: those loaded and those beside the program, which an inquiry
    /// loads first.
    /// </summary>
    public class CommonAssemblyManager
    {
        private static readonly Lazy<CommonAssemblyManager> _instance = new Lazy<CommonAssemblyManager>(() => new CommonAssemblyManager());

        public static CommonAssemblyManager Instance
        {
            get
            {
                return (_instance.Value);
            }
        }

        private CommonAssemblyManager()
        {
        }

        /// <summary>
        /// Loads the assemblies found beside the program, then returns every loaded assembly. The
        /// callback, if given, is told of each assembly loaded from then on.
        /// </summary>
        public IEnumerable<Assembly> InquiryAssemblies(Action<Assembly> onloaded = null)
        {
            LoadProgramAssemblies();

            if (onloaded != null)
            {
                AppDomain.CurrentDomain.AssemblyLoad += (sender, args) => onloaded(args.LoadedAssembly);
            }

            return (AppDomain.CurrentDomain.GetAssemblies());
        }

        /// <summary>
        /// Files that are no .NET assembly (native libraries) or fail to load are skipped.
        /// </summary>
        private void LoadProgramAssemblies()
        {
            var loaded = new HashSet<string>(
                AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name),
                StringComparer.OrdinalIgnoreCase);

            foreach (var path in Directory.EnumerateFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    var name = AssemblyName.GetAssemblyName(path);
                    if (loaded.Add(name.Name))
                    {
                        // By name first, so an assembly the program references is loaded as
                        // usual; by path when the name is unknown to the loader.
                        try
                        {
                            Assembly.Load(name);
                        }
                        catch (FileNotFoundException)
                        {
                            Assembly.LoadFrom(path);
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
