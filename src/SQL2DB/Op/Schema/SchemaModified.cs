/*
 * Declares the single-class schema modified instruction, which adds no members.
 */
using System;
using System.Linq;

using SQL2DB.Language;
using SQL2DB.Interfaces;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using SQL2DB.Op.Abstract;

namespace SQL2DB.Op.Schema
{
    [Opcode(OpcodeClass.Single, true)]
    class SchemaModified : SchemaInstruction
    {
    }
}
