/*
 * Lists the detector interface, the factory and two detector types in a private static array. The
 * class has only an empty constructor besides that array.
 */
using Tools.SoftwareDetectors;

namespace Tools.Configuration.Components
{
    internal class TOOLS_DETECTORS_ComponentTypeSet
    {
        public TOOLS_DETECTORS_ComponentTypeSet()
        {
        }

        private static readonly System.Type[] _types = new System.Type[]
        {
            typeof(ISoftwareDetector),
            typeof(CppCompilerDetectorFactory),
            typeof(MicrosoftCppCompilerSoftwareDetector),
            typeof(MicrosoftDotNetFrameworkDetector),
        };
    }
}
