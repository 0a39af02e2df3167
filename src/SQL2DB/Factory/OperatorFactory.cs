/*
 * Finds operator classes by naming convention and maps each class to its OperatorIdentifier value.
 * For every enum value, the static constructor looks in Operator's assembly for a class in the
 * Operators sub-namespace, named after the value plus the suffix Operator. Values without such a
 * class are logged as warnings and left out. GetIdentifier then rejects those values, and
 * GetAllOperators never yields them.
 */
using Common;
using SQL2DB.LogicalSchema;
using SQL2DB.PhysicalSchema;
using System;
using System.Collections.Generic;

namespace SQL2DB.Factory
{
    public static class OperatorFactory
    {
        private static Dictionary<Type, OperatorIdentifier> _map;

        static OperatorFactory()
        {
            _map = new Dictionary<Type, OperatorIdentifier>();

            foreach (OperatorIdentifier id in Enum.GetValues(typeof(OperatorIdentifier)))
            {
                Type? type;
                // For example, an identifier named X is looked up as the type named by Operator's
                // namespace followed by .Operators.XOperator.
                string name = typeof(Operator).Namespace + ".Operators." + id.ToString() + "Operator";

                // Errors are caught for each identifier separately, so one missing class does not
                // stop the rest from being registered.
                try
                {
                    if (null == (type = typeof(Operator).Assembly.GetType(name)))
                    {
                        throw new ArgumentException("E4238-03: type " + name.SQLIDQuote() + " not found."); // NOTRANS
                    }

                    _map.Add(type, id);
                }
                catch(Exception exc)
                {
                    Log.CreateWarning()
                        .WithHeader("E4196-15: operator factory error [" + exc.GetType().Name + "]: " + exc.Message)
                        .WithExceptionData(exc)
                        .Submit();
                }
            }
        }

        public static OperatorIdentifier GetIdentifier(Type type)
        {
            OperatorIdentifier t;

            if (!_map.TryGetValue(type, out t))
            {
                throw new NotSupportedException("E4196-17: missing operator identifier for [" + type.FullName + "]."); // NOTRANS
            }

            return t;
        }

        public static IEnumerable<Operator> GetAllOperators()
        {
            foreach (var type in _map.Keys)
            {
                // Yields a new instance of each mapped class, in the dictionary's enumeration
                // order. Each class needs a public parameterless constructor.
                yield return (Operator)Activator.CreateInstance(type)!;
            }
        }
    }
}
