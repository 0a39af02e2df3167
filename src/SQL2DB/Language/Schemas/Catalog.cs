/*
 * Holds the top level of the schema hierarchy as an ordered list of schemas plus a name map. Each
 * schema is added through ISQLContainer.AddObject and numbered from a running sequence. The Tables
 * and Procedures views flatten every schema's contents each time they are read. GetTable resolves
 * an unqualified table name across all schemas and insists on exactly one match. Validate records
 * the enclosing resolution context and validates each schema with the catalog itself as their
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.Exceptions;
using SQL2DB.Extensions;
using SQL2DB.PhysicalSchema;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Statements;
using SQL2DB.Language.DML;


namespace SQL2DB.Language.Schemas
{
    /// <summary>
    /// Defines the database catalog is the highest element 
    /// in the hierarchy of a <see cref="ISchemaContainer"/>.
    /// </summary>
    internal class Catalog : Bucket, SQL2DB.LogicalSchema.ICatalog, ISQLContainer, ISQLTableResolutionContext
    {
        /// <summary>
        /// Keeps schemas in insertion order; Validate and the Tables and Procedures views walk this
        /// list.
        /// </summary>
        private readonly List<ISchema> _schemas = new List<ISchema>();

        /// <summary>
        /// Name lookup used to reject duplicates; the default string comparer is used, so names
        /// that differ only in case are distinct.
        /// </summary>
        private readonly Dictionary<string, ISchema> _map = new Dictionary<string, ISchema>();

        private ISQLResolutionContext _parentrc;
        
        /// <summary>
        /// Next schema number to hand out; it only moves forward, so schema numbers rise in
        /// insertion order.
        /// </summary>
        private int _schemasequence;


        /// <summary>
        /// Gets the collection of <see cref="ISchema"/> objects.
        /// </summary>
        public IEnumerable<ISchema> Schemas
        {
            get { return _schemas; }
        }

        /// <summary>
        /// Gets the <see cref="ITableDefinition"/>-collection of all
        /// <see cref="ISchema.Tables"/> in the catalog.
        /// </summary>
        public IEnumerable<ITableDefinition> Tables
        {
            // Evaluated anew on each enumeration, so tables of schemas added later are included.
            get { return _schemas.SelectMany(s => s.Tables); }
        }

        /// <summary>
        /// Gets the <see cref="IProcedure"/>-collection of all
        /// <see cref="ISchema.Procedures"/> in the catalog.
        /// </summary>
        public IEnumerable<IProcedure> Procedures
        {
            get { return _schemas.SelectMany(s => s.Procedures); }
        }

        public ISchema DefaultSchema
        {
            get { throw new NotImplementedException(); }
        }

        public Catalog()
            : base()
        {
            // empty
        }

        /// <summary>
        /// Any argument that is not an ISchema is rejected, so the catalog only ever holds schemas.
        /// </summary>
        void ISQLContainer.AddObject(object argument)
        {
            if (argument is ISchema)
            {
                this.AddSchema((ISchema)argument);
            }
            else
            {
                throw new ArgumentException("E4188-27: catalog expected schema object.");
            }
        }

        public ITableDefinition GetTable(object argument)
        {
            var name = argument as IQualifiedName ?? throw new ArgumentException("E2124-03: qualified argument required.");

            if (name.SchemaName == null)
            {
                // Searches every schema, so the same name in two schemas counts as two matches and
                // is reported as ambiguous rather than picked by schema order.
                var selection = this.Tables.Where(t => t.MatchName(name.TableName));
                var count = selection.Count();

                if (count == 0)
                {
                    throw new ObjectNotFoundException(
                        "E2124-04: table " + name.TableName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found.");
                }
                else if (count > 1)
                {
                    throw new ObjectNotFoundException(
                        "E2124-05: table name " + name.TableName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " is ambigous.");
                }

                return selection.First();
            }
            else
            {
                throw new NotImplementedException("E2124-06: TODO: schema qualifier unsupported.");
            }
        }

        public override void Validate(ISQLResolutionContext nc)
        {
            // Records the enclosing context, then validates each schema with this catalog as its
            // resolution context.
            _parentrc = nc;

            for (var i = 0; i < _schemas.Count; ++i)
            {
                ((ISQLResolutionElement)_schemas[i]).Validate(this);
            }
        }

        private void AddSchema(ISchema schema)
        {
            // The duplicate-name check runs first, so a rejected schema leaves the sequence and
            // both collections untouched.
            if (_map.ContainsKey(schema.Name))
            {
                throw new ObjectExistsException("schema " + schema.Name.SQLIDQuote() + " already exists.");
            }

            // A negative ID asks for the next number, while a non-negative ID must not fall below
            // the sequence and moves it forward. Example: with the sequence at 0, IDs -1, 5 and -1
            // get 0, 5 and 6, and a later ID of 3 is rejected.
            if (0 <= schema.ID)
            {
                if (schema.ID < _schemasequence)
                {
                    throw new SchemaException(DB_STATUS.E_INVALID_SCHEMA_IDENTIFIER, "invalid schema number.");
                }
                
                // The ID becomes the current value; the post-increment in the AddToCatalog call
                // assigns it and moves the sequence one past it.
                _schemasequence = schema.ID;
            }

            ((ISQLCatalogElement)schema).AddToCatalog(this, _schemasequence++);
            
            // The schema is numbered through AddToCatalog before it is stored, so if that call
            // throws, neither collection holds it.
            _schemas.Add(schema);
            _map.Add(schema.Name, schema);
        }
    }
}
