/*
 * A named schema holding tables and procedures in one name map that uses the default,
 * case-sensitive string comparer. AddObject rejects duplicate names and numbers tables and
 * procedures from separate counters; each table is validated against the schema as it is added.
 * Table lookups are answered here when the name has no schema part or names this schema. Other
 * lookups go to the parent context recorded by Validate, so Validate must run before any lookup
 * for another schema.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Abstract;
using SQL2DB.Language.Constraints;
using SQL2DB.Extensions;

namespace SQL2DB.Language.Schemas;

internal class Schema : ISchema, ICatalogObject, ISQLContainer, ISQLResolutionElement, ISQLResolutionContext, ISQLTableResolutionContext, ISQLCatalogElement
{
    /// <summary>
    /// Null until set; once a non-null name is stored, the setter refuses any further assignment.
    /// </summary>
    private string _name;
    /// <summary>
    /// Next table number; it can jump forward to a table's own preset ID.
    /// </summary>
    private int _tablesequence = 0;
    /// <summary>
    /// Next procedure number, starting at 0 and counted separately from tables.
    /// </summary>
    private int _proceduresequence = 0;
    private Dictionary<string, Bucket> _namedobjects = new Dictionary<string, Bucket>();

    private ISQLResolutionContext? _parentnc;

    public int ID { get; private set; }
    public IEnumerable<ITableDefinition> Tables => _namedobjects.Values.OfType<ITableDefinition>();
    public IEnumerable<IProcedure> Procedures => _namedobjects.Values.OfType<IProcedure>();
    public string Name
    {
        // While no name is set, Name reads as DefaultSchemaName.
        get { return _name ?? "DefaultSchemaName"; }
        set
        {
            // Assigning null leaves the name open to a later assignment; any assignment after a
            // non-null name throws.
            if (_name != null)
            {
                throw new ParserStatusException
                (
                    PhysicalSchema.DB_STATUS.E_SCHEMA_NAME_ALREADY_SET,
                    "schema name was already set."
                );
            }

            _name = value;
        }
    }

    public Schema(string name, int id = -1)
    {
        Name = name;
        // -1 means no catalog number yet; AddToCatalog assigns one.
        ID = id;
    }

    public void AddObject(object argument)
    {
        if (argument is NamedObject named) 
        {
            AddNamedObject(named);
        }
        else
        {
            throw new ArgumentException("E4411-18: object [" + argument?.ToString() + "] not accepted.");
        }
    }

    IEnumerable<ITableDefinition> ISchema.Tables => this.Tables;

    public void AddToCatalog(ICatalog catalog, int id)
    {
        // Negative catalog numbers are rejected outright.
        if (id < 0)
        {
            throw new ArgumentException();
        }

        // The first assignment wins. Repeating the same number is accepted; for example, ID 4
        // followed by id 4 passes, while id 5 throws.
        if (this.ID < 0)
        {
            this.ID = id;
        }
        else if (id != this.ID)
        {
            throw new InvalidOperationException("E4218-03: schema number already assigned.");
        }
    }

    public void Validate(ISQLResolutionContext nc)
    {
        // Stored first, so that lookups delegated from members during validation can reach the
        // parent.
        _parentnc = nc;

        foreach (Bucket b in _namedobjects.Values)
        {
            // Tables were already validated once when they were added and are validated again
            // here.
            b.Validate(this);
        }
    }

    public ITableDefinition? GetTable(object argument)
    {
        IQualifiedName? name;

        if (argument is IQualifiedName tn)
        {
            name = tn;
        }
        else
        {
            throw new ArgumentException("E4802-13: qualified name argument required.");
        }

        // look inside schema only if no name is specified or it is the schema name.
        if (name.SchemaName == null || name.SchemaName == this.Name)
        {
            _namedobjects.TryGetValue(name.TableName, out Bucket? dt);

            // A missing name and a non-table object with that name both end in
            // ObjectNotFoundException.
            if (dt is ITableDefinition td)
            {
                return td;
            }

            throw new ObjectNotFoundException("E4802-12: table " + name + " was not found in schema [" + this.Name + "].");
        }
        else
        {
            // schemalist knows better.
            return _parentnc!.GetTable(name);
        }
    }

    private void AddNamedObject(NamedObject argument)
    {
        string key = argument.Name;

        // Tables, procedures and other named objects share one name space, so a table and a
        // procedure cannot have the same name.
        if (this._namedobjects.ContainsKey(key))
        {
            throw new Exception("E2125-12: object " + key.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " already exists.");
        }
        else
        {
            this._namedobjects[argument.Name] = argument;
            if (argument is Table t)
            {
                AddTable(t);
            }
            else if (argument is IProcedure)
            {
                ((ISchemaElement) argument).AddToSchema(this, _proceduresequence++);
            }
            else
            {
                // The object stays in the map, and so still counts in duplicate checks, but gets
                // no number.
                Log.Warning("W2125-13: schema named object [{0}] ignored.", argument);
            }
        }
    }

    private void AddTable(Table table)
    {
        // The table was put into the name map before this call, so a table that fails validation
        // still occupies its name.
        table.Validate(this);

        // Example with the counter at 3: preset ID 5 gets 5 and moves the counter to 6; preset ID
        // 2 throws; ID -1 takes 3 and moves the counter to 4.
        if (0 <= table.ID)
        {
            if (table.ID < this._tablesequence)
            {
                throw new SchemaException(PhysicalSchema.DB_STATUS.E_INVALID_SCHEMA_IDENTIFIER, "invalid table number.");
            }

            this._tablesequence = table.ID;
        }

        table.AddToSchema(this, this._tablesequence++);
    }
}
