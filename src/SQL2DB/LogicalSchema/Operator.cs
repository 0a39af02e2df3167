/*
 * Gives every operator its text forms and its mirrored form. Both string methods first ask the
 * factory for the identifier of the concrete runtime type, then switch on it. GetCString yields
 * C-style symbols such as "==", "&&" and "!". GetReparseableString yields SQL text such as "=",
 * "<>", "AND" and "IS NULL". Flip returns the operator to use once the operands swap sides.
 * Subclasses mostly add no code: they only pick their identifier through their type and mark arity
 * and numeric kind through the interfaces they implement.
 */
using Common;
using global::SQL2DB.PhysicalSchema;
using SQL2DB.LogicalSchema;

namespace SQL2DB.LogicalSchema
{
    public abstract class Operator : IOperator
    {

        /// <summary>
        /// The identifier is looked up from this.GetType(), so two instances of the same class
        /// always get the same identifier, and both switches below depend on that lookup.
        /// </summary>
        public OperatorIdentifier GetIdentifier() {
            return Factory.OperatorFactory.GetIdentifier(this.GetType());
        }


        /// <summary>
        /// Produces C operator spelling, so equality is "==", inequality "!=" and the logical
        /// operators "&amp;&amp;", "||" and "!". The bitwise operators keep the same symbols they
        /// have in SQL.
        /// </summary>
        public  string GetCString()
        {
            switch (this.GetIdentifier()) {
                case OperatorIdentifier.ArithmeticAddition:
                    return "+";
                case OperatorIdentifier.ArithmeticSubtraction:
                    return "-";
                case OperatorIdentifier.ArithmeticDivision:
                    return "/";
                case OperatorIdentifier.ArithmeticModulo:
                    return "%";
                case OperatorIdentifier.ArithmeticMultiplication:
                    return "*";
                case OperatorIdentifier.CompareEquality:
                    return "==";
                case OperatorIdentifier.CompareInequality:
                    return "!=";
                case OperatorIdentifier.CompareLess:
                    return "<";
                case OperatorIdentifier.CompareLessEqual:
                    return "<=";
                case OperatorIdentifier.CompareGreaterEqual:
                    return ">=";
                case OperatorIdentifier.CompareGreater:
                    return ">";
                case OperatorIdentifier.LogicalAND:
                    return "&&";
                case OperatorIdentifier.LogicalNOT:
                    return "!";
                case OperatorIdentifier.LogicalOR:
                    return "||";
                case OperatorIdentifier.BitwiseAND:
                    return "&";
                case OperatorIdentifier.BitwiseNOT:
                    return "~";
                case OperatorIdentifier.BitwiseOR:
                    return "|";
            }
            // Identifiers with no case above, such as ArithmeticNegation, IsNull and Like, give
            // null rather than a symbol.
            return null;
        }

        /// <summary>
        /// Produces SQL spelling that the parser can read back. Subtraction and negation both map
        /// to "-", so the text alone does not tell unary from binary use.
        /// </summary>
        public  string GetReparseableString()
        {
            switch (this.GetIdentifier()) {
                case OperatorIdentifier.ArithmeticAddition: 
                    return "+";
                case OperatorIdentifier.ArithmeticSubtraction: 
                    return "-";
                case OperatorIdentifier.ArithmeticDivision:
                    return "/";
                case OperatorIdentifier.ArithmeticModulo: 
                    return "%";
                case OperatorIdentifier.ArithmeticMultiplication: 
                    return "*";
                case OperatorIdentifier.ArithmeticNegation: 
                    return "-";
                case OperatorIdentifier.CompareEquality: 
                    return "=";
                case OperatorIdentifier.CompareInequality:
                    return "<>";
                
                case OperatorIdentifier.CompareLess: 
                    return "<";
                case OperatorIdentifier.CompareLessEqual: 
                    return "<=";
                case OperatorIdentifier.CompareGreaterEqual: 
                    return ">=";
                case OperatorIdentifier.CompareGreater: 
                    return ">";
                case OperatorIdentifier.LogicalAND: 
                    return "AND";
                case OperatorIdentifier.LogicalNOT: 
                    return "NOT";
                case OperatorIdentifier.LogicalOR: 
                    return "OR";
                case OperatorIdentifier.BitwiseNOT:
                    return "~";
                case OperatorIdentifier.BitwiseAND :
                    return "&";
                case OperatorIdentifier.BitwiseOR : 
                    return "|";
                case OperatorIdentifier.IsNull: 
                    return "IS NULL";
                case OperatorIdentifier.Like: 
                    return "LIKE";
            }

            // Identifiers not listed fall back to ToString, so this method still returns some text
            // where GetCString would return null.
            return this.ToString();
        }


        /// <summary>
        /// By default the operator is its own mirror, which holds for symmetric operators like
        /// equality. The ordering comparisons override this to swap direction.
        /// </summary>
        public virtual  IOperator Flip()
        {
            return this;
        }
    }
   
}
