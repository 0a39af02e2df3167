namespace Tools.SoftwareDetectors
{
    /// <summary>
    /// Simple interface to identify an item of software detected on a system.
    /// Used in System scans to list off installed software, dependencies, and other information.
    /// </summary>
    public interface ISoftwareDetector
    {
        /// <summary>
        /// Get the name of the software readable by a user.
        /// </summary>
        string DisplayName { get; }
        /// <summary>
        /// Get an executable candidate for this software given an argument as a variable or environment.
        /// </summary>
        /// <param name="argument">An object, context-sensitive, that may be required in order to resolve the path of the executable.</param>
        /// <returns>The executable path, if any</returns>
        string GetExecutable(object argument);
        /// <summary>
        /// Get an item of information about this software product detected on the system.
        /// </summary>
        /// <param name="key">Key of the item of information to acquire for the software.</param>
        /// <returns>An object representing the requested information, or null.</returns>
        object GetProperty(string key);
        /// <summary>
        /// Get the version of the software detected on the system.
        /// </summary>
        string Version { get; }
    }
}
