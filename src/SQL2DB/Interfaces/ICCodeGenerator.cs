/*
 * C code generator that writes a whole schema to configured output files, or turns one procedure
 * with its parameters into bytes.
 */
using System;
using System.Collections.Generic;

using SQL2DB.Language;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Interfaces
{
    [Common.ObjectFactoryAttribute]
    public interface ICCodeGenerator
    {
        String OutputDirectory { get; set; }
        String FileName { get; set; }
        Boolean ForInline { get; set; }
        /// <summary>
        /// Read-only, unlike the other file name settings.
        /// </summary>
        String SourceFileName { get; }
        String ListingFileName { get; set; }

        void Generate(ISchema schema);

        Byte[] Generate(
            Object proc, 
            IEnumerable<SQLParameterInfo> parameters);
    }
}
