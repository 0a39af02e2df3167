/*
 * Serializes a table, a procedure or a whole schema into a stream as varint tags, varint values
 * and strings. Write puts a Schema tag before the object and an EndOfSchema tag after it. A schema
 * writes its name, then all its tables, then all its procedures, using the same table and
 * procedure writers that Write uses directly. WriteToArray runs Write over a MemoryStream and
 * returns the bytes. Every value goes straight to the stream that was passed in; nothing is
 * buffered here.
 */
using System.IO;
using Common;
using Common.Tokenization;
using SQL2DB.DataSchema;
using SQL2DB.Diagnostics;
using SQL2DB.Language;
using SQL2DB.LogicalSchema;

namespace SQL2DB.PhysicalSchema
{
    internal class SchemaDataWriter
    {
        public SchemaDataWriter(Stream stream)
        {
            _stream = stream;
        }

        public void Write(object schemaobject)
        {
            WriteTag(SchemaSyntaxIdentifier.Schema);
            // The checks run in this order, so an object that implements more than one of these
            // interfaces is written as a table.
            if (schemaobject is ITableDefinition table)
            {
                WriteTable(table);
            }
            else if (schemaobject is IProcedure procedure)
            {
                WriteProcedure(procedure);
            }
            else if (schemaobject is ISchema schema)
            {
                WriteSchema(schema);
            }
            else
            {
                // By this point the Schema tag is already in the stream.
                throw new System.NotSupportedException("E4221-30: schema writer did not support [" + schemaobject?.ToString() + "].");
            }
            WriteTag(SchemaSyntaxIdentifier.EndOfSchema);
        }

        public static byte[] WriteToArray(object schemaobject)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                new SchemaDataWriter(ms).Write(schemaobject);
                return ms.ToArray();
            }
        }

        private void WriteSchema(ISchema schema)
        {
            WriteTag(SchemaSyntaxIdentifier.ObjectName);
            WriteString(schema.Name);
            foreach (ITableDefinition table in schema.Tables)
            {
                WriteTable(table);
            }
            foreach (IProcedure procedure in schema.Procedures)
            {
                WriteProcedure(procedure);
            }
        }

        private void WriteProcedure(IProcedure procedure)
        {
            WriteTag(SchemaSyntaxIdentifier.Procedure);
            WriteString(procedure.Name);
            byte[] code;
            string sqltext = procedure.SQLText;
            // The byte code goes out as a length-prefixed buffer, ahead of the flags.
            code = procedure.GetByteCode();
            _stream.WriteVarBuffer(code);
            // Bit 1 means SQL text follows and bit 2 carries Replace; a procedure with text that
            // replaces gets 3, then its text.
            int flagsprotocol = ((sqltext != null) ? 1 : 0) | (procedure.Replace ? 2 : 0);
            _stream.WriteVarInteger(flagsprotocol);
            if ((flagsprotocol & 1) != 0)
            {
                WriteString(sqltext);
            }
        }

        private void WriteTable(ITableDefinition table)
        {
            WriteTag(SchemaSyntaxIdentifier.Table);
            _stream.WriteString(table.Name);
            DB_TABLE_FLAGS flags = DB_TABLE_FLAGS.None;
            if (table.HasIdentity)
            {
                flags |= DB_TABLE_FLAGS.TableHasIdentity;
            }
            if (table.HasImageData)
            {
                flags |= DB_TABLE_FLAGS.TableHasImageData;
            }
            if (table.ForAlter)
            {
                flags |= DB_TABLE_FLAGS.TableForAlter;
            }
            // The table flags are written as one varint after the name, and the columns and
            // indexes follow.
            _stream.WriteVarInteger((int)flags);
            WriteTableElements(table);
        }

        /// <summary>
        /// Writes every column before any index. A column is its tag, name, type id, flags, and a
        /// length only when one is set. An index is its tag and name, then for each column an
        /// IndexColumn tag, a position and flags.
        /// </summary>
        private void WriteTableElements(ITableDefinition table)
        {
            foreach (IColumnDefinition columndef in table.Columns)
            {
                WriteTag(SchemaSyntaxIdentifier.Column);
                _stream.WriteString(columndef.Name);
                _stream.WriteVarInteger((int)columndef.DataType.TypeID);
                int length = columndef.DataType.MaximumLength;
                DB_FIELD_DESC_FLAGS dbflags = (DB_FIELD_DESC_FLAGS)0;
                if (columndef.IsNullable)
                {
                    dbflags |= DB_FIELD_DESC_FLAGS.DbFieldOptional;
                }
                if (columndef.IsIdentity)
                {
                    dbflags |= DB_FIELD_DESC_FLAGS.DbFieldIdentity;
                }
                // The length restriction flag and the length value both depend on the same
                // positive MaximumLength test, so the flag is set exactly when the value is
                // written.
                if (length > 0)
                {
                    dbflags |= DB_FIELD_DESC_FLAGS.DbFieldLengthRestriction;
                }
                _stream.WriteVarInteger((int)dbflags);
                if (length > 0)
                {
                    _stream.WriteVarInteger(length);
                }
            }
            foreach (IConstraint index in table.Indexes)
            {
                WriteTag(SchemaSyntaxIdentifier.Index);
                _stream.WriteString(index.Name);
                foreach (IColumnName indexcolumn in index.Columns)
                {
                    IColumnDefinition columndef;
                    WriteTag(SchemaSyntaxIdentifier.IndexColumn);
                    int dbflags = 0;
                    if ((columndef = table.GetColumn(indexcolumn.Name)) == null)
                    {
                        // Index columns must name columns of this table; otherwise a
                        // SchemaException is thrown with the index bytes written so far already in
                        // the stream.
                        throw new Exceptions.SchemaException(DB_STATUS.E_COLUMN_UNRESOLVED, "E2847-01: column " + indexcolumn.Name.Quote() + " referenced in constraint " + index.Name.Quote() + " was not found in table " + table.Name.Quote() + ".");
                    }
                    // The position is ColumnId minus one, so ColumnId 1 is written as 0.
                    _stream.WriteVarInteger(columndef.ColumnId - 1);
                    if (indexcolumn.Order == SortOrder.Descending)
                    {
                        // Bit 2 marks a descending column; an ascending column writes 0.
                        dbflags |= 2;
                    }
                    _stream.WriteVarInteger(dbflags);
                }
            }
        }

        private void WriteTag(SchemaSyntaxIdentifier id)
        {
            _stream.WriteVarInteger((int)id);
        }

        private void WriteString(string p)
        {
            _stream.WriteString(p);
        }

        private readonly Stream _stream;
    }
}
