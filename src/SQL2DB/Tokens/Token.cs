/*
 * Defines the token classes that a regex-based tokenizer produces from SQL text: a base holding
 * matched text and source location, plus value tokens, punctuation, relational and arithmetic
 * operators, keywords, built-in functions and data type names. The tokenizer in this document
 * finds these classes by simple type name in this namespace, from regex group names and from
 * keyword class names, so a class name here is also its group name or keyword spelling. It builds
 * each token through the parameterless constructor and then calls AssignMatch, which subclasses
 * override to take a named inner group or convert the text. Operator tokens supply a new logical
 * schema operator, and arithmetic ones a priority, for later parsing.
 */
using System;
using System.Text.RegularExpressions;
using SQL2DB.Parser;
using SQL2DB.Exceptions;
using System.Linq;
using SQL2DB.Interfaces;
using SQL2DB.Language.Queries.Aggregates;
using SQL2DB.LogicalSchema.Operators;
using SQL2DB.LogicalSchema;
using SQL2DB.Language.Converters;
using Common;

namespace SQL2DB.Tokens
{
    // U2421-03: Need a new design that's more similar of what the University produces us.
    // U3341-07: Legacy has RowIndex, which allows TST system to rebuild databases.
    // U4403-07: Need a hash symbol to denots internal value, e.g, #search, #value.
    internal abstract class Token
    {
        /// <summary>
        /// Backing text for Value, set by AssignMatch or by a subclass constructor; it stays null
        /// for tokens that do neither, such as StartOfFile.
        /// </summary>
        protected string _value;

        /// <summary>
        /// Specify where the token resides in the source file.
        /// </summary>
        public SourceLocation Location { get; set; }

        /// <summary>
        /// Virtual so tokens with fixed text, like EndOfFile, can return a constant instead of the
        /// stored field.
        /// </summary>
        public virtual string Value { get { return _value; } }

        /// <summary>
        /// Default takes the whole match, so an identifier matched from "Orders" gets "Orders"; the
        /// tokenizer calls this right after construction and sets Location afterwards.
        /// </summary>
        public virtual void AssignMatch(Match match) { _value = match.Value; }
    }

    // Tokens that represent values in statements:

    internal class StartOfFile : Token
    {
    }

    internal class EndOfFile : Token
    {
        /// <summary>
        /// Returns "$" whatever the input; the tokenizer creates this token itself when its queue
        /// runs empty, so it never passes through AssignMatch.
        /// </summary>
        public override string Value { get { return "$"; } }
    }

    internal class Identifier : Token
    {
        public Identifier() { }
        /// <summary>
        /// For building identifiers outside matching; the tokenizer's reflection needs the
        /// parameterless constructor above.
        /// </summary>
        public Identifier(string id) { _value = id; }
    }

    // U4400-13: Identifier within quotation marks can be delimited.
    internal class QuotedIdentifier : Identifier
    {        
        /// <summary>
        /// Uses the inner "qi" group, so the brackets are dropped, then trims outer spaces: "[
        /// Order Id ]" gives "Order Id", keeping the inner space.
        /// </summary>
        public override void AssignMatch(Match match) {
            string s = match.Groups["qi"].Value;
            _value = s.Trim();
        }
    }

    internal class VariableOrParameter : Token
    {
    }

    internal class BuiltInVariable : Token
    {
    }

    /// <summary>
    /// The tokenizer matches only runs of digits, with no sign, and keeps them as text, so long
    /// digit runs cannot overflow at this stage.
    /// </summary>
    internal class Number : Token
    {
        public Number() { }
 
        /// <summary>
        /// Stores decimal text, so a caller passing -5 gets "-5", a form matching never produces.
        /// </summary>
        public Number(int number) { _value = number.ToString(); }
        public Number(long number) { _value = number.ToString(); }
    }

    // T2644-01: Enable binary values.
    internal class BinaryValue : Token
    {
        /// <summary>
        /// Byte data represents the result of the hex binary data.
        /// </summary>
        public byte[] Data { get; private set; }

        public BinaryValue() { }
        /// <summary>
        /// Value is placeholder text; the bytes are only in Data.
        /// </summary>
        public BinaryValue(byte[] value) { _value = "(binary value)"; Data = value; }

        /// <summary>
        /// Value keeps the raw text as matched, including the 0x prefix, while Data receives the
        /// bytes converted from that same text.
        /// </summary>
        public override void AssignMatch(Match match)
        {
            base.AssignMatch(match);
            Data = new HexToByteArrayConverter().Convert(match.Value); 
        }
    }

    // T2644-01: Enable float values.
    internal class FloatValue : Token
    {
        /// <summary>
        /// Float data represents the float double value.
        /// </summary>
        public double Data { get; private set; }
        /// <summary>
        /// Has no parameterless constructor and no pattern group, so only code that constructs it
        /// directly can create it.
        /// </summary>
        public FloatValue(double value) { _value = "(float value)"; Data = value; }
    }

    internal class One : Number
    {
        /// <summary>
        /// Fixed text "1" while still a Number, so checks for Number accept it.
        /// </summary>
        public One() { _value = "1"; }
    }

    // ! Punctuation symbols:
    internal class Comma : Token
    {
    }

    internal class Dot : Token
    {
    }

    /// <summary>
    /// Matched from ";".
    /// </summary>
    internal class EndOfStatement : Token
    {
    }

    internal class BracketOpen : Token
    {
    }

    internal class BracketClose : Token
    {
    }

    /// <summary>
    /// The tokenizer never queues this token; seeing it switches into comment mode, where
    /// everything but a CommentEnd is discarded.
    /// </summary>
    internal class CommentBegin : Token
    {
    }

    /// <summary>
    /// Inside a comment this only ends comment mode; outside one it is queued like any other token.
    /// </summary>
    internal class CommentEnd : Token
    {
    }
    
    internal class QuotedString : Token
    {
        public QuotedString() { }
        /// <summary>
        /// Takes the text as given, with no collapsing of doubled quotes.
        /// </summary>
        public QuotedString(string s) { _value = s; }
        
        /// <summary>
        /// Uses the "qs" group, so the outer quotes are dropped, then collapses doubled quotes:
        /// 'it''s' becomes it's.
        /// </summary>
        public override void AssignMatch(Match match)
        {
            // T2393-02: Embedded quotations.
            string s = match.Groups["qs"].Value;
            // Takes out repeated quoted values.
            s = s.Replace("''", "'");
            _value = s;
        }
    }

    // @ Relational operators: U4356-02: New tokens
    internal class Equality : Token, IRelationOperator
    {
        /// <summary>
        /// Each read builds a new operator instance, so no operator object is shared between reads
        /// or tokens.
        /// </summary>
        public LogicalSchema.Operator Op { get { return new CompareEqualityOperator(); } }
    }

    internal class Inequality : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op { get { return new CompareInequalityOperator(); } }
    }

    internal class Less : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op { get { return new CompareLessOperator(); } }
    }

    internal class LessEqual : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op { get { return new CompareLessEqualOperator(); } }
    }

    internal class GreaterEqual : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op { get { return new CompareGreaterEqualOperator(); } }
    }

    internal class Greater : Token, IRelationOperator
    {
        public LogicalSchema.Operator Op { get { return new CompareGreaterOperator(); } }
    }

    // @ Arithmetic operators: U2464-08: Need the correct order of precedence
    internal class Plus : Token, IArithmeticOperator
    {
        /// <summary>
        /// Plus and Minus share Addition priority, so they rank equally with each other and with
        /// the bitwise tokens.
        /// </summary>
        public OperatorPriority Priority { get { return OperatorPriority.Addition; } }
        public LogicalSchema.Operator Op { get { return new ArithmeticAdditionOperator(); } }
    }

    internal class Minus : Token, IArithmeticOperator
    {
        public OperatorPriority Priority { get { return OperatorPriority.Addition; } }
        public LogicalSchema.Operator Op { get { return new ArithmeticSubtractionOperator(); } }
    }

    internal class Multiply : Token, IArithmeticOperator
    {
        /// <summary>
        /// Multiply, Divide and Modulo all report Multiplication priority.
        /// </summary>
        public OperatorPriority Priority { get { return OperatorPriority.Multiplication; } }
        public LogicalSchema.Operator Op { get { return new ArithmeticMultiplicationOperator(); } }
    }
    
    internal class Modulo : Token, IArithmeticOperator
    {
        public OperatorPriority Priority { get { return OperatorPriority.Multiplication; } }
        public LogicalSchema.Operator Op { get { return new ArithmeticModuloOperator(); } }
    }

    internal class Divide : Token, IArithmeticOperator
    {
        public OperatorPriority Priority { get { return OperatorPriority.Multiplication; } }
        public LogicalSchema.Operator Op { get { return new ArithmeticDivisionOperator(); } }
    }

    internal class BitwiseOR : Token, IArithmeticOperator
    {
        /// <summary>
        /// The bitwise tokens, including BitwiseNOT, reuse Addition priority rather than a level of
        /// their own.
        /// </summary>
        public OperatorPriority Priority { get { return OperatorPriority.Addition; } }
        public LogicalSchema.Operator Op { get { return new BitwiseOROperator(); } }
    }

    internal class BitwiseAND : Token, IArithmeticOperator
    {
        public OperatorPriority Priority { get { return OperatorPriority.Addition; } }
        public LogicalSchema.Operator Op { get { return new BitwiseANDOperator(); } }
    }

    internal class BitwiseNOT : Token, IArithmeticOperator
    {
        public OperatorPriority Priority { get { return OperatorPriority.Addition; } }
        public LogicalSchema.Operator Op { get { return new BitwiseNOTOperator(); } }
    }

    // # Reserved key words:
    internal abstract class Keyword : Token
    {
    }

    /// <summary>
    /// The tokenizer builds a case-insensitive whole-word pattern from the name of each
    /// non-abstract Keyword or DataTypeName subclass, so an identifier "select" or "Select" becomes
    /// SELECT; adding a class here adds a keyword spelled as its class name.
    /// </summary>
    internal class SELECT : Keyword
    {
    }

    internal class FROM : Keyword
    {
    }

    internal class CREATE : Keyword
    {
    }

    internal class TABLE : Keyword
    {
    }

    internal class PROCEDURE : Keyword
    {
    }

    internal class SCHEMA : Keyword
    {
    }

    internal class WHERE : Keyword
    {
    }

    internal class ADD : Keyword
    {
    }

    internal class AND : Keyword
    {
    }

    internal class INSERT : Keyword
    {
    }

    internal class INTO : Keyword
    {
    }

    internal class VALUES : Keyword
    {
    }

    internal class DELETE : Keyword
    {
    }

    internal class UPDATE : Keyword
    {
    }

    internal class RETURN : Keyword
    {
    }

    internal class GO : Keyword
    {
    }

    internal class AS : Keyword
    {
    }

    internal class CONSTRAINT : Keyword
    {
    }

    internal class DECLARE : Keyword
    {
    }

    internal class SET : Keyword
    {
    }

    internal class NULL : Keyword
    {
    }

    internal class NOT : Keyword
    {
    }

    internal class IDENTITY : Keyword
    {
    }

    internal class PRIMARY : Keyword
    {
    }

    internal class UNIQUE : Keyword
    {
    }

    internal class KEY : Keyword
    {
    }

    internal class OR : Keyword
    {
    }

    internal class IF : Keyword
    {
    }

    internal class ELSE : Keyword
    {
    }

    internal class BEGIN : Keyword
    {
    }

    internal class END : Keyword
    {
    }

    internal class PRINT : Keyword
    {
    }

    internal class IN : Keyword
    {
    }

    internal class IS : Keyword
    {
    }

    internal class WHILE : Keyword
    {
    }

    internal class BREAK : Keyword
    {
    }

    internal class EXECUTE : Keyword
    {
    }

    internal class ASC : Keyword
    {
    }

    internal class DESC : Keyword
    {
    }

    internal class INNER : Keyword
    {
    }

    internal class OUTER : Keyword
    {
    }

    internal class JOIN : Keyword
    {
    }

    internal class ON : Keyword
    {
    }

    internal class ORDER : Keyword
    {
    }

    internal class GROUP : Keyword
    {
    }

    internal class BY : Keyword
    {
    }

    internal class TRANSACTION : Keyword
    {
    }

    internal class OPTION : Keyword
    {
    }

    internal class COMMIT : Keyword
    {
    }

    internal class COLUMN : Keyword
    {
    }

    internal class ROLLBACK : Keyword
    {
    }

    internal class DATABASE : Keyword
    {
    }

    internal class DBCC : Keyword
    {
    }

    internal class CASE : Keyword
    {
    }

    internal class WHEN : Keyword
    {
    }

    internal class THEN : Keyword
    {
    }

    internal class FOREIGN : Keyword
    {
    }

    internal class REFERENCES : Keyword
    {
    }

    internal class TOP : Keyword
    {
    }

    // T2388-02: New keyword. Some procedures use "DUMP" as undocumented variant of "IF"
    internal class DUMP : Keyword
    {
    }

    internal class INDEX : Keyword
    {
    }

    internal class ALTER : Keyword
    {
    }

    internal class LOCK : Keyword
    {
    }

    internal class WITH : Keyword
    {
    }

    internal class LEFT : Keyword
    {
    }

    internal class RIGHT : Keyword
    {
    }

    internal class DROP : Keyword
    {
    }

    // T2388-02: New keyword. Used in sysedi_8_12_0.
    internal class LIKE : Keyword
    {
    }    

    // T2388-02: New keyword. Used in sampdb_2_12.
    internal class BETWEEN : Keyword
    {
    }

    internal class GOTO : Keyword
    {
    }

    internal class VMSD0 : Keyword
    {
    }

    internal class VMLS1 : Keyword
    {
    }

    internal class EXCLUSIVE : Keyword
    {
    }

    internal class SHARED : Keyword
    {
    }

    // # Built-in functions:
    internal class BuiltInFunction : Keyword, IBuiltInFunctionName
    {
        /// <summary>
        /// Specify if the function is an aggregate function.
        /// </summary>
        public bool IsAggregate { get; protected set; }
        /// <summary>
        /// Gets the type handling the built-in function if this token
        /// represents an aggregate function.
        /// </summary>
        public Type AggregateType { get; protected set; }
    }

    /// <summary>
    /// Flagged as aggregate but leaves AggregateType null, unlike SUM, MAX and MIN, so code reading
    /// AggregateType sees null for COUNT.
    /// </summary>
    internal class COUNT : BuiltInFunction, IAggregateFunctionName
    {
        public COUNT() 
        {
            // U3358-11: Support for the COUNT aggregation function.
            IsAggregate = true;
        }
    }

    internal class SUM : BuiltInFunction, IAggregateFunctionName
    {
        public SUM()
        {
            IsAggregate = true;
            // Stores the handler type, not an instance.
            AggregateType = typeof(SumFunction);
        }
    }

    internal class MAX : BuiltInFunction, IAggregateFunctionName
    {
        public MAX()
        {
            IsAggregate = true;
            AggregateType = typeof(MaxFunction);
        }
    }

    internal class MIN : BuiltInFunction, IAggregateFunctionName
    {
        public MIN()
        {
            IsAggregate = true;
            AggregateType = typeof(MinFunction);
        }
    }

    /// <summary>
    /// IsAggregate is true, yet this class does not implement IAggregateFunctionName, so a test by
    /// interface and a test by flag give different answers for EXISTS.
    /// </summary>
    internal class EXISTS : BuiltInFunction
    {
        public EXISTS()
        {
            // U3358-14: New aggregate function from TST feedback.
            IsAggregate = true;
        }
    }

    // T2488-13: Handle the funky RAISERROR built-in function.
    internal class RAISERROR : BuiltInFunction
    {
        /// <summary>
        /// Leaves IsAggregate false and AggregateType null.
        /// </summary>
        public RAISERROR() { }
    }

    // # Date types:
    internal abstract class DataTypeName : Token
    {
    }

    /// <summary>
    /// Data type names become tokens the same way keywords do, through the DataTypeName check in
    /// the tokenizer.
    /// </summary>
    internal class INT : DataTypeName
    {
    }

    // T2388-02: I think this is either now an integer, or needs very large integer.
    internal abstract class VariableLengthDataTypeName : DataTypeName
    {
    }

    /// <summary>
    /// Deriving from VariableLengthDataTypeName groups this with NVARCHAR, BINARY and VARBINARY;
    /// INT, IMAGE, TEXT and FLOAT derive directly from DataTypeName.
    /// </summary>
    internal class VARCHAR : VariableLengthDataTypeName
    {
    }
    
    internal class NVARCHAR : VariableLengthDataTypeName
    {
    }

    internal class BINARY : VariableLengthDataTypeName
    {
    }

    internal class VARBINARY : VariableLengthDataTypeName
    {
    }

    internal class IMAGE : DataTypeName
    {
    }

    internal class TEXT  :DataTypeName
    {
    }

    // T2388-02: I think this is fixed length.
    internal  class FLOAT : DataTypeName
    {
    }

    // This is syntax that is sysedi that I haven't figured out yet.
    internal class HashSymbol : Token
    {
    }

    // U4422-04: T12000: Had to introduce colon for PURE_SELECT functions.
    internal class Colon : Token
    {
    }
}
