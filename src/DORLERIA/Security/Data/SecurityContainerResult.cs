namespace DORLERIA.Security.Data
{
    /// <summary>
    /// Plain name and kind pair for a security container.
    /// </summary>
    public class SecurityContainerResult
    {
		public string Name;          // container name
		public string ContainerKind; // user | machine | file
    }
}
