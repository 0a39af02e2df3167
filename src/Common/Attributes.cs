/*
 * Declares four attributes that can only be placed on classes: a style key, a parsing-options
 * flag, a syntax specification text and a tokenizer rule type. Each one stores its constructor
 * argument in a read-only member, so code that reads the attribute through reflection gets back
 * exactly what the class declaration passed in.
 */
using System;

namespace Common
{
    [AttributeUsage(AttributeTargets.Class)]
    public class StyleAttribute : Attribute
    {
        public readonly string Key;

        public StyleAttribute(string key, string kind = null)
        {
            Key = key;
        } // constructor
    } // class StyleAttribute

    [AttributeUsage(AttributeTargets.Class)]
    public class SyntaxParsingOptionsAttribute : Attribute
    {
        /// <summary>
        /// False unless the declaration passes true, since the constructor defaults it.
        /// </summary>
        public bool LoadEarly { get; }

        public SyntaxParsingOptionsAttribute(bool loadearly = false)
        {
            LoadEarly = loadearly;
        } // constructor
    } // class SyntaxParsingOptionsAttribute

    [AttributeUsage(AttributeTargets.Class)]
    public class SyntaxSpecificationAttribute : Attribute
    {
        public string Text { get; private set; }

        public SyntaxSpecificationAttribute()
        {
            // The parameterless form leaves Text as an empty string rather than null.
            Text = string.Empty;
        } // constructor

        public SyntaxSpecificationAttribute(string syntaxtext)
        {
            Text = syntaxtext;
        } // constructor
    } // class SyntaxSpecificationAttribute

    [AttributeUsage(AttributeTargets.Class)]
    public class SyntaxTokenizerAttribute : Attribute
    {
        /// <summary>
        /// Holds a Type object, not an instance.
        /// </summary>
        public Type RuleType { get; }

        public SyntaxTokenizerAttribute(Type ruletype)
        {
            RuleType = ruletype;
        } // constructor
    } // class SyntaxTokenizerAttribute
} // namespace Common
