/*
 * A named schema member whose number starts at -1, meaning unassigned. The first AddToSchema call
 * sets both the number and the owning schema. Later calls with the same number only replace the
 * schema, and a different number throws.
 */
using System;
using SQL2DB.Language.Abstract;
using Common;
using SQL2DB.LogicalSchema;

namespace SQL2DB.Language.Schemas;

internal abstract class SchemaElement : NamedObject, ISchemaElement
{
    public int ID { get; protected set; }
    public ISchema Schema { get; private set; }

    protected SchemaElement(string name) 
        : base(name)
    {
        this.ID = -1;
    }

    public void AddToSchema(ISchema schema, int id)
    {
        // -1 is reserved as the unassigned marker, so it cannot be passed in as a real number.
        if (id == -1)
        {
            throw new ArgumentException();
        }

        if (ID == -1)
        {
            ID = id;
            Schema = schema;
        }
        else if (id != ID)
        {
            throw new InvalidOperationException("E4411-17: schema object was already assigned.");
        }
        else
        {
            Schema = schema;
        }
    }
}
