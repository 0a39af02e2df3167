using System;

using SQL2DB.BlockDevices;
using SQL2DB.LogicalSchema;
using SQL2DB.Interfaces;
using Common;
using SQL2DB.Parser;
using System.Collections.Concurrent;
using SQL2DB.Records;
using SQL2DB.DataSchema;
using Common.Tokenization;
using SQL2DB.Language;

namespace SQL2DB
{
    [Common.ObjectFactoryAttribute]
    public interface IInProcessDataEngineAdapter : IDataEngineAdapter
    {
        /// <summary>
        /// Engine adapter configured with a files directory, schema library, catalog name, block
        /// device driver, protection parameters and output switches, and able to check its
        /// installation.
        /// </summary>
        String FilesDirectory { get; set; }
        String SchemaDLL { get; set; }
        String CatalogName { get; set; }
        String BlockDeviceDriver { get; set; }
        ProtectionParameters Protection { get; set; }
        Boolean Verbose { get; set; }
        Boolean ShowMessage { get; set; }
        Boolean ShowInstructions { get; set; }

        /// <summary>
        /// Reports the installation check as a LibraryStatus.
        /// </summary>
        LibraryStatus CheckInstallation();
    }
}
