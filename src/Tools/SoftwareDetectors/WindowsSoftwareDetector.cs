/*
 * Adds no members; it groups the Windows-only detectors under SoftwareDetector.
 */
namespace Tools.SoftwareDetectors
{
    public abstract class WindowsSoftwareDetector : SoftwareDetector
    {
    }
}
