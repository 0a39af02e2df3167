namespace Tools.SoftwareDetectors
{
    /// <summary>
    /// Gives the detector of the C/C++ compiler that VisualCCompiler drives: Visual C++.
    /// </summary>
    public class CppCompilerDetectorFactory
    {
        public ISoftwareDetector GetCompiler()
        {
            return new MicrosoftCppCompilerSoftwareDetector();
        }
    }
}
