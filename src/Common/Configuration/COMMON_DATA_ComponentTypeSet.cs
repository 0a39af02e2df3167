/*
 * Exposes a fixed list of data-access types through ITypeSet, held in one static array that is
 * built once, when the class is first used.
 */
using Common.Configuration;
using Common.Data;
using Common.Data.Mappings;
using Common.Logging;
using Common.Statistics;
using System;
using System.Collections.Generic;

namespace Common.Configuration
{
    /// <summary>
    /// Class defines the common-data component.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    public class COMMON_DATA_ComponentTypeSet : ITypeSet
    {
        /// <summary>
        /// Interfaces and extension classes are listed alongside concrete classes, and enumeration
        /// follows the order of this initializer.
        /// </summary>
        private static readonly Type[] _types =
        {
            typeof (IDbConnectionFactory),
            typeof (DbConnectionFactory),
            typeof (DbProviderDetector),
            typeof (DbCommandContext),
            typeof (IDbCommandExtensions),
            typeof (IDbDataReaderExtensions),
            typeof (IDbCommandQueryPlan),
            typeof (SqlSchemaTemplate),
            typeof (SqlSchemaInstaller),
            typeof (SqlSchemaObjectReader),
            typeof (MsSqlSchemaHost),
            typeof(SqlColumnMappingFactory),
            typeof(CustomMapping),
            typeof(SqlRecordMappingFactory),
            typeof(CsvToTableReader),
        };

        /// <inheritdoc/>
        public IEnumerable<Type> GetTypes()
        {
            // Every call returns the same array instance.
            return _types;
        }
    }
}
