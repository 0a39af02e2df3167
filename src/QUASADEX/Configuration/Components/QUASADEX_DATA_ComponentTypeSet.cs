/*
 * Lists five types from the database, command, error and converter areas in a private static
 * array, and has only a parameterless constructor.
 */
namespace QUASADEX.Configuration.Components
{
    public class QUASADEX_DATA_ComponentTypeSet
    {
        public QUASADEX_DATA_ComponentTypeSet()
        {
        }

        /// <summary>
        /// typeof(RecordSource&lt;&gt;) names the open generic definition, not a constructed type.
        /// </summary>
        private static readonly System.Type[] _types = new System.Type[]
        {
				typeof(QUASADEX.Database.RecordSetDescriptorFactory),
				typeof(QUASADEX.Commands.RecordSource<>),
				typeof(QUASADEX.Commands.Errors.ExceptionErrorInfo),
				typeof(QUASADEX.Commands.CommandResult),
				typeof(QUASADEX.Converter.ErrorInfoBasicConverter),
        };
    }
}
