/*
 * Contract for anything that exposes a parameter's name through the read-only Name property.
 */
namespace SQL2DB.Interfaces
{
    public interface IParameterInfo
    {
        public string Name
        {
            get;
        }
    }
}
