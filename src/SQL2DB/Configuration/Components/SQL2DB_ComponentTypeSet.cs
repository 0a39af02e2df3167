/*
 * Holds a fixed private array of component types: connection, schema host, result printer,
 * in-process adapter, code generator, block device manager, library installer, and one exception
 * type.
 */
using SQL2DB.BlockDevices;
using SQL2DB.CodeGeneration;
using SQL2DB.Client;
using SQL2DB.Engine;
using SQL2DB.Exceptions;

namespace SQL2DB.Configuration.Components
{
    class SQL2DB_ComponentTypeSet
    {
        static readonly System.Type[] _types =
        {
            typeof(VdbConnection)
            ,typeof(VdbSchemaHost)
            ,typeof(DataResultTextPrinter)
            ,typeof(InProcessDataEngineAdapter)
            ,typeof(CodeGenerationException)
            ,typeof(VirtualMachineCodeGenerator)
            ,typeof(BlockDeviceManager)
            ,typeof(VdbLibraryInstaller)
        };
    }
}
