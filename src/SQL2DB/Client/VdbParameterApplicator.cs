/*
 * Turns a procedure's declared parameters into load instructions, one per declaration and in
 * declaration order, taking the values from the supplied collection.
 */
namespace SQL2DB.Client;

using System.Collections.Generic;
using SQL2DB.Diagnostics;
using SQL2DB.Exceptions;
using SQL2DB.Op;
using SQL2DB.Op.Load;
using SQL2DB.Interfaces;
using SQL2DB.Interop;
using Common;

internal static class VdbParameterApplicator {

    /// <summary>
    /// Evaluated lazily, so a missing required parameter throws only when enumeration reaches it. A
    /// declaration with a default loads NULL when no argument is supplied; the DefaultValue itself
    /// is only tested for null.
    /// </summary>
    public static IEnumerable<Instruction> Apply(IDataEngineCodelet procedure, VdbParameterCollection arguments) {
        RuntimeChecking.Check(procedure.Parameters != null);

        foreach (var pspec in procedure.Parameters!) {
            string name = pspec.Name;
            Instruction load;

            var pdef = TryLookup(arguments, name);
            if (pdef != null)
                load = InstructionFactory.CreateParameterLoadInstruction(pdef.Value);
            else if (pspec.DefaultValue != null)
                load = new LoadNull();
            else
                throw new ParameterRequiredException(
                    $"E4222-05: procedure requires parameter {name.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)}."
                    );

            yield return load;
        }
    }

    private static VdbParameter? TryLookup(VdbParameterCollection arguments, string name) {
        VdbParameter? match = null;

        while (match == null) {
            if (arguments.Contains(name) && arguments.GetParameterByName(name) is VdbParameter p)
                match = p;
            else if (name.StartsWith("@"))
                name = name.Substring(1);
            else
                break;
        }

        return match;
    }

}
