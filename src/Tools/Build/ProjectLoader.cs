namespace Tools.Build
{
    /// <summary>
    /// Load build project.
    /// </summary>
    public abstract class ProjectLoader
    {
    }
}
