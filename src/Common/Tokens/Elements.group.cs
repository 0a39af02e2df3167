///////////////////////////////////////////////////////////////////////////////
//                  DO NOT EDIT THIS GENERATED C# CODE.                      //
///////////////////////////////////////////////////////////////////////////////
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Common.Tokenization.Attributes;
using Common.Tokenization;
using Common.Tokenization.Locations;
using System.Linq;

namespace Common.Tokens
{
	//Atomic.token78.cs.part
	public abstract class Atomic : Token
	{
		protected Atomic()
		{}
	}

	//Atomic.UnidentifiedToken.cs.part
	public sealed class UnidentifiedToken : Atomic
	{
		public UnidentifiedToken(string text)
		{
			_text = text;
		}
	}

	//Bracket.token80.cs.part
	public abstract class Bracket : Atomic
	{
		protected Bracket()
		{}
	}

	//BracketOpen.token81.cs.part
	public abstract class BracketOpen : Bracket
	{
		protected BracketOpen()
		{}
	}

	//BracketClose.token82.cs.part
	public abstract class BracketClose : Bracket
	{
		protected BracketClose()
		{}
	}

	//ParenthesisLeft.token83.cs.part
	[RegularExpression(@"\(", TokenPriority.SimpleToken)]
	public sealed class ParenthesisLeft : BracketOpen
	{}

	//ParenthesisRight.token84.cs.part
	[RegularExpression(@"\)", TokenPriority.SimpleToken)]
	public sealed class ParenthesisRight : BracketClose
	{}

	//SquareBracketLeft.token85.cs.part
	[RegularExpression(@"\[", TokenPriority.SimpleToken)]
	public sealed class SquareBracketLeft : BracketOpen
	{
		protected override void SetDefaultText()
        {
            _text = "[";
        }
	}

	//SquareBracketRight.token86.cs.part
	[RegularExpression(@"\]", TokenPriority.SimpleToken)]
	public sealed class SquareBracketRight : BracketClose
	{
		protected override void SetDefaultText()
        {
            _text = "]";
        }
	}

	//CurlyBracketLeft.token87.cs.part
	[RegularExpression(@"\{", TokenPriority.SimpleToken)]
	public sealed class CurlyBracketLeft : BracketOpen
	{
		protected override void SetDefaultText()
        {
            _text = "{";
        }
	}

	//CurlyBracketRight.token88.cs.part
	[RegularExpression(@"\}", TokenPriority.SimpleToken)]
	public sealed class CurlyBracketRight : BracketClose
	{
		protected override void SetDefaultText()
        {
            _text = "}";
        }
	}

	//AngleBracketLeft.token89.cs.part
	[RegularExpression(@"\<", TokenPriority.SimpleToken)]
	public sealed class AngleBracketLeft : BracketOpen
	{
		protected override void SetDefaultText()
        {
            _text = "<";
        }
	}

	//AngleBracketRight.token90.cs.part
	[RegularExpression(@"\>", TokenPriority.SimpleToken)]
	public sealed class AngleBracketRight : BracketClose
	{
		protected override void SetDefaultText()
        {
            _text = ">";
        }
	}

	//CommentSeparator.token91.cs.part
	public abstract class CommentSeparator : Token
	{
		protected CommentSeparator()
		{}
	}

	//Comment.token92.cs.part
	public abstract class Comment : Composite
	{
		protected Comment()
		{}
	}

	//SingleLineCCommentInitiator.token93.cs.part
	public sealed class SingleLineCCommentInitiator : CommentSeparator
	{
		protected override void SetDefaultText()
	    {
	        _text = "//";
	    }
	}

	//MultiLineCCommentInitiator.token94.cs.part
	[RegularExpression(@"/\*", TokenPriority.SimpleToken)]
	public sealed class MultiLineCCommentInitiator : CommentSeparator
	{
		protected override void SetDefaultText()
	    {
	        _text = "/*";
	    }
	}

	//MultiLineCCommentTerminator.token95.cs.part
	[RegularExpression(@"\*/", TokenPriority.SimpleToken)]
	public sealed class MultiLineCCommentTerminator : CommentSeparator
	{
		protected override void SetDefaultText()
	    {
	        _text = "*/";
	    }
	}

	//SingleLineCComment.token96.cs.part
	public sealed class SingleLineCComment : Comment
	{
		public SingleLineCComment(IEnumerable<Token> tokens)
		{
			_elements = tokens.ToArray();
			_text = _elements.ToSeparatorList("");

			WithLocation(tokens.First());
		}
	}

	//MultiLineCComment.token97.cs.part
	public sealed class MultiLineCComment : Comment
	{
		public MultiLineCComment(IEnumerable<Token> tokens)
		{
			_elements = tokens.ToArray();
			_text = _elements.ToSeparatorList("");

			WithLocation(tokens.First());
		}
	}

	//Composite.token98.cs.part
	public abstract class Composite : Token
	{
		protected Token[] _elements;
	  
	    public virtual IEnumerable<Token> Elements => _elements;
	    
	    protected virtual bool HasLocation => true;

	    public Composite()
		{}

	    protected Composite( IEnumerable<Token> tokens )
	    {
	        SetElements( tokens );
	    }

	    public void SetElements( IEnumerable<Token> tokens, TypeSelector expand = null )
	    {
	        expand = expand ?? new TypeSelector(t => false);
	        
	        _elements = tokens.ToArray();

	        if (HasLocation)
	        {
                SetLocation(_elements.First(), _elements.Last());
	        }

	        UpdateText(expand);
	    }

	    protected virtual void UpdateText(TypeSelector expand = null )
	    {
	        _text = _elements.Expand(expand).ToSeparatorList("");
	    }

	    public override IEnumerable<Token> ToElements(TypeSelector expand = null)
	    {
	        return _elements.Expand(expand);
	    }
	}

	//SeparatedString.token99.cs.part
    public abstract class SeparatedString
        :
            Composite,
            GeneralString, TokenClass
    {
        public IEnumerable<Token> Values => _elements.Where(t => !(t is Separator));

        protected SeparatedString(IEnumerable<Token> tokens)
        {
            Token[] array = tokens.ToArray();
            Token first = array[0];
            Token separator = array[1];
            Token next = array[2];
            
            bool extending = GetType().IsAssignableFrom( first.GetType() );
            
            if( extending )
                _elements = ((SeparatedString)first)._elements.Concat(new[] { separator, next }).ToArray();
            else
                _elements = new[] { first, separator, next };
            
            WithLocation( first );
            
            UpdateText();
        }
    }

	//DottedString.token100.cs.part
    public sealed class DottedString
        :
            SeparatedString,
            InternetString,
            XmlSimpleName
    {
        public DottedString(IEnumerable<Token> tokens) : base(tokens)
        {}
    }

	//DashedString.token101.cs.part
    public sealed class DashedString : SeparatedString, XmlSimpleName
    {
        public DashedString(IEnumerable<Token> tokens) : base(tokens)
        {}
    }

	//PathString.token102.cs.part
    public sealed class PathString : SeparatedString
    {
        public PathString(IEnumerable<Token> tokens) : base(tokens)
        {}
    }

	//UrlString.token103.cs.part
    public sealed class UrlString
        :
            Composite,
            InternetString
    {
        public UrlString(IEnumerable<Token> tokens) : base(tokens)
        {}

        public void Extend(params Token[] tokens)
        {
            SetElements(Elements.Concat(tokens));
        }
    }

	//EmailAddress.token104.cs.part
    public sealed class EmailAddress
	    :
		    Composite,
		    InternetString
    {
	    public EmailAddress(IEnumerable<Token> tokens) : base(tokens)
	    {}
    }

	//WildcardString.token105.cs.part
    public sealed class WildcardString
        :
            Composite
    {
        public WildcardString(IEnumerable<Token> tokens) : base(tokens)
        {}

        public WildcardString(Token first, Token second) : this(new[] { first, second })
        {}
    }

	//FileDelimiter.token106.cs.part
	public abstract class FileDelimiter : Token
	{
		protected FileDelimiter()
		{}
	}

	//StartOfFile.token107.cs.part
	public sealed class StartOfFile : FileDelimiter
	{}

	//EndOfFile.token108.cs.part
	public sealed class EndOfFile : FileDelimiter
	{}

	//Identifier.token109.cs.part
	[RegularExpression(@"[A-Za-z_][A-Za-z0-9_]*", TokenPriority.SimpleToken)]
	public sealed class Identifier : Atomic, GeneralString, XmlSimpleName
	{
		public Identifier() : base()
		{}

		public Identifier(string value)
		{
			_text = value;
		}
	}

	//IdentifierWithSuffix.token110.cs.part
	public abstract class IdentifierWithSuffix : Composite
	{
		public IdentifierWithSuffix(Token start) : base(new Token[] { start })
		{}

		public void Extend(IEnumerable<Token> tokens)
		{
			SetElements(Elements.Concat(tokens));
		}
	}

	//AssetIdentifierToken.token111.cs.part
	public sealed class AssetIdentifierToken : IdentifierWithSuffix
	{
		public AssetIdentifierToken(Dollar start) : base(start)
		{}
	}

	//VariableIdentifierToken.token112.cs.part
	public sealed class VariableIdentifierToken : IdentifierWithSuffix
	{
		public VariableIdentifierToken(AtSign start) : base(start)
		{}
	}

	//Number.token113.cs.part
	public abstract class Number : Atomic, GeneralString
	{
		protected Number()
		{}
	}

	//IntegralNumber.token114.cs.part
	public abstract class IntegralNumber : Number
	{
		protected IntegralNumber()
		{}
	}

	//DecimalInteger.token115.cs.part
	[RegularExpression(@"[\-]?[0-9]+", TokenPriority.SimpleToken)]
	public sealed class DecimalInteger : IntegralNumber
	{
		public DecimalInteger()
		{}

		public DecimalInteger(int value)
		{
			_text = value.ToString();
		}
	}

	//DecimalFraction.token116.cs.part
	[RegularExpression(@"[\-]?[0-9]+\.[0-9]+", TokenPriority.NumberPriority)]
	public sealed class DecimalFraction : Number
	{
		public DecimalFraction()
		{}

		public DecimalFraction(int value)
		{
			_text = value.ToString();
		}
	}

	//EqualSign.token117.cs.part
	[RegularExpression(@"\=", TokenPriority.SimpleToken)]
	public sealed class EqualSign : Atomic
	{
	}

	//Semicolon.token118.cs.part
	[RegularExpression(@"\;", TokenPriority.SimpleToken)]
	public sealed class Semicolon : Atomic, Interpunction
	{
		protected override void SetDefaultText()
        {
            _text = ";";
        }
	}

	//Asterisk.token119.cs.part
	[RegularExpression(@"\*", TokenPriority.SimpleToken)]
	public sealed class Asterisk : Atomic, Wildcard
	{
	}

	//QuestionMark.token120.cs.part
	[RegularExpression(@"\?", TokenPriority.SimpleToken)]
	public sealed class QuestionMark
	: Atomic, Interpunction, Wildcard
	{
	}

	//Ampersand.token121.cs.part
	[RegularExpression(@"\&", TokenPriority.SimpleToken)]
	public sealed class Ampersand : Atomic
	{
	}

	//AtSign.token122.cs.part
	[RegularExpression(@"\@", TokenPriority.SimpleToken)]
	public sealed class AtSign : Atomic
	{
	}

	//Dollar.token123.cs.part
	[RegularExpression(@"\$", TokenPriority.SimpleToken)]
	public sealed class Dollar : Atomic
	{
	}

	//Tilde.token124.cs.part
	[RegularExpression(@"\~", TokenPriority.SimpleToken)]
	public sealed class Tilde : Atomic
	{
	}

	//VerticalBar.token125.cs.part
	[RegularExpression(@"\|", TokenPriority.SimpleToken)]
	public sealed class VerticalBar : Atomic
	{
	}

	//ExclamationMark.token126.cs.part
	[RegularExpression(@"\!", TokenPriority.SimpleToken)]
	public sealed class ExclamationMark : Atomic, Interpunction
	{
	}

	//Sharp.token127.cs.part
	[RegularExpression(@"\#", TokenPriority.SimpleToken)]
	public sealed class Sharp : Atomic
	{
		protected override void SetDefaultText()
        {
            _text = "#";
        }
	}

	//PlusSign.token128.cs.part
	[RegularExpression(@"\+", TokenPriority.SimpleToken)]
	public sealed class PlusSign : Atomic
	{
		protected override void SetDefaultText()
        {
            _text = "+";
        }
	}

	//MiddleDotSeparator.token129.cs.part
	[RegularExpression(@"\·", TokenPriority.SimpleToken)]
	public sealed class MiddleDotSeparator : Atomic
	{
	}

	//PercentSeparator.token130.cs.part
	[RegularExpression(@"\%", TokenPriority.SimpleToken)]
	public sealed class PercentSeparator : Atomic
	{
	}

	//Quote.token131.cs.part
	public abstract class Quote : Atomic
	{
		public abstract EscapeSequence GetEscapeQuote();

		public virtual bool IsClosingQuote(Quote quote)
		{
			return quote.GetType() == GetType();
		}

		protected Quote()
		{}
	}

	//SingleQuote.token132.cs.part
	public abstract class SingleQuote : Quote
	{
		public override EscapeSequence GetEscapeQuote()
		{
			return new SingleQuoteEscape();
		}

		protected SingleQuote()
		{}
	}

	//SimpleSingleQuote.token133.cs.part
	[RegularExpression(@"'", TokenPriority.SimpleToken)]
	public sealed class SimpleSingleQuote : SingleQuote
	{
		protected override void SetDefaultText()
        {
            _text = "'";
        }
	}

	//DoubleQuote.token134.cs.part
	[RegularExpression(@"""", TokenPriority.SimpleToken)]
	public sealed class DoubleQuote : Quote
	{
		protected override void SetDefaultText()
        {
            _text = "\"";
        }

		public override EscapeSequence GetEscapeQuote()
		{
			return new DoubleQuoteEscape();
		}
	}

	//EscapeSequence.token135.cs.part
	public abstract class EscapeSequence : Atomic
	{
		public abstract Token Unescape();

		protected EscapeSequence()
		{}
	}

	//SingleQuoteEscape.token136.cs.part
	[RegularExpression( @"''", TokenPriority.SimpleToken)]
	public sealed class SingleQuoteEscape : EscapeSequence, NonDefault
	{
		public override Token Unescape()
        {
            return new SimpleSingleQuote();
        }
	}

	//DoubleQuoteEscape.token137.cs.part
	[RegularExpression( @"""""", TokenPriority.SimpleToken)]
	public sealed class DoubleQuoteEscape : EscapeSequence, NonDefault
	{
		public override Token Unescape()
        {
            return new DoubleQuote();
        }
	}

	//QuotedString.token138.cs.part
	public abstract class QuotedString : Composite, GeneralString
	{
        Token _quote;

		protected QuotedString(IEnumerable<Token> tokens)
		    :
		    base( tokens )
        {
            _quote = tokens.First();
            _elements = tokens.ToArray();
		}

		public static QuotedString Create(IEnumerable<Token> tokens)
		{
			Token firstToken = tokens.First();

			if (firstToken is SingleQuote)
			{
				return new SingleQuotedString( tokens );
			}

			if (firstToken is DoubleQuote)
			{
				return new DoubleQuotedString( tokens );
			}
			
            throw new ArgumentException( "expected quote, got " + firstToken + "." );
		}

        protected override void UpdateText(TypeSelector expand)
        {
            var elements = _elements.Skip( 1 ).Take( _elements.Length - 2 );
            
            _text = elements.Select(t => Convert(t).Value).ToSeparatorList("");
        }

        protected virtual Token Convert( Token token )
        {
            if( token is EscapeSequence escape )
                return escape.Unescape();
            
            else
                return token;
        }
	}

	//SingleQuotedString.token139.cs.part
	public sealed class SingleQuotedString
	:
		QuotedString
	{
		public SingleQuotedString(IEnumerable<Token> tokens) : base(tokens)
		{}
	}

	//Base64SingleQuotedString.token140.cs.part
	public sealed class Base64SingleQuotedString
	:
		QuotedString
	{
		public Base64SingleQuotedString(IEnumerable<Token> tokens) : base(tokens)
		{}
	}

	//DoubleQuotedString.token141.cs.part
	public sealed class DoubleQuotedString
	:
		QuotedString
	{
		public DoubleQuotedString(IEnumerable<Token> tokens) : base(tokens)
		{}
	}

	//Separator.token142.cs.part
	public abstract class Separator : Atomic
	{
		public abstract Composite CombineTokens(IEnumerable<Token> tokens);

		protected Separator()
		{}
	}

	//CommaSeparator.token143.cs.part
	[RegularExpression(@"\,", TokenPriority.SimpleToken)]
	public sealed class CommaSeparator : Atomic, Interpunction
	{
		protected override void SetDefaultText()
        {
            _text = ",";
        }
	}

	//DotSeparator.token144.cs.part
	[RegularExpression(@"\.", TokenPriority.SimpleToken)]
	public sealed class DotSeparator : Separator, Interpunction
	{
		public override Composite CombineTokens(IEnumerable<Token> tokens)
        {
            return new DottedString(tokens);
        }
	}

	//DashSeparator.token145.cs.part
	[RegularExpression(@"\-", TokenPriority.SimpleToken)]
	public sealed class DashSeparator : Separator
	{
		public override Composite CombineTokens(IEnumerable<Token> tokens)
        {
            return new DashedString(tokens);
        }
	}

	//PathSeparator.token146.cs.part
	public abstract class PathSeparator : Separator
	{
		public override Composite CombineTokens(IEnumerable<Token> tokens)
        {
            return new PathString(tokens);
        }

		protected PathSeparator()
		{}
	}

	//ForwardSlash.token147.cs.part
	[RegularExpression(@"[\/]", TokenPriority.SimpleToken)]
	public sealed class ForwardSlash : PathSeparator
	{
	}

	//BackwardSlash.token148.cs.part
	[RegularExpression(@"[\\]", TokenPriority.SimpleToken)]
	public sealed class BackwardSlash : PathSeparator
	{
	}

	//ColonSeparator.token149.cs.part
	public abstract class ColonSeparator
		:
			Separator, Interpunction
	{
		public override Composite CombineTokens(IEnumerable<Token> tokens)
        {
            return new UrlString(tokens);
        }

		protected ColonSeparator()
		{}
	}

	//SimpleColonSeparator.token150.cs.part
	[RegularExpression(@"\:", TokenPriority.SimpleToken)]
	public sealed class SimpleColonSeparator
		:
		ColonSeparator, Interpunction
	{
		protected override void SetDefaultText()
        {
            _text = ":";
        }
	}

	//UrlSeparator.token151.cs.part
	public sealed class UrlSeparator
		:
		ColonSeparator
	{
        protected override void SetDefaultText()
        {
            _text = "://";
        }
	}

	//Token.token152.cs.part
	[ObjectDebugCompact]
	public abstract class Token
	{
		protected string _text;
	    object[] _results;

	    public virtual string Value => GetText();
	    
	    public TokenKind Kind => GetTokenKind( GetType() );
		
	    public ITokenLocation Location { get; private set; }

	    /// <summary>
	    /// Contains values resulted from subsequent parsing activities post-tokenizing.
	    /// </summary>
	    public IEnumerable<object> Results => _results ?? new object[]{};

	    public override string ToString()
	    {
	        string text = Value;
	        text = text == null ? ( "<" + GetType().Name + ">" ) : text;

	        return text;
	    }

	    public bool Match(string text)
	    {
	        return string.Compare( Value, text, ignoreCase: true ) == 0;
	    }

	    public Token AssignMatch(Match match)
	    {
	        _text = match.Value;
	        
            return this;
	    }

	    public Token AssignValue(string value)
	    {
	        _text = value;
	        
            return this;
	    }

	    public virtual Token WithLocation(ITokenLocation location)
	    {
	        Location = new ImmutableTokenLocation( location );
	        
            return this;
	    }

	    public Token WithLocation(Token token)
	    {
	        if( token != null && token.Location != null )
		    {
			    return WithLocation( token.Location );
		    }
		    
            return this;
	    }

	    public Token WithResult( object result )
	    {
	        var results = new[] { result };
	        _results = _results == null ? results : _results.Concat( results ).ToArray();
	        
            return this;
	    }

	    protected virtual void SetLocation(Token start, Token end)
	    {
	        Location = new ImmutableTokenLocation( start, end );
	    }
	    
	    protected string GetText()
	    {
	        if( _text == null ) //avoid endless recursion
	            SetDefaultText();
        		
            return _text;
	    }


	    protected virtual void SetDefaultText()
	    {
	        _text = null;
	    }

	    /// <summary>
	    /// How strongly the token binds as a separator; tokens that separate nothing are lowest.
	    /// </summary>
	    public SeparatorPriority GetSeparatorPriority()
	    {
	        switch (this)
	        {
	            case LineBreak _: return SeparatorPriority.endofline;
	            case Whitespace _: return SeparatorPriority.whitespace;
	            case ColonSeparator _: return SeparatorPriority.url;
	            case PathSeparator _: return SeparatorPriority.path;
	            case Dollar _: return SeparatorPriority.asset;
	            case DotSeparator _: return SeparatorPriority.dot;
	            case DashSeparator _: return SeparatorPriority.dash;
	            default: return SeparatorPriority.lowest;
	        }
	    }

	    /// <summary>
	    /// The parts of a composite token, those of a type the selector names replaced by their own
	    /// parts; an atomic token has none.
	    /// </summary>
	    public virtual IEnumerable<Token> ToElements(TypeSelector expand = null)
	    {
	        return Enumerable.Empty<Token>();
	    }

	    public static TokenKind GetTokenKind(System.Type type)
		{
			Enum.TryParse(type.Name, out TokenKind result );
			
            return result;
		}
	}
	
	//TokenKindFactory.token153.cs.part
	public static class TokenKindFactory
	{
        private static readonly Lazy<IReadOnlyDictionary<TokenKind, Type>> _tokentypes =
            new Lazy<IReadOnlyDictionary<TokenKind, Type>>(ValidateTokenTypes);
        
	    private static IReadOnlyDictionary<TokenKind, Type> Map => _tokentypes.Value;

	    private static IReadOnlyDictionary<TokenKind, Type> ValidateTokenTypes()
	    {
	        Dictionary<TokenKind, Type> map = new Dictionary<TokenKind, Type>();
	        
	        //expected all tokens types to be within the Common.Tokens namespace in the common language base assembly
            foreach ( Type type in typeof( Token ).GetDerivedTypesWithinAssembly()
                                .Union( typeof( TokenClass ).GetDerivedTypesWithinAssembly() )
                )
            {
                map[ Token.GetTokenKind( type ) ] = type;
            }
            
            return map;
	    }

	    public static Type GetTokenType( this TokenKind kind )
	    {
            if( !Map.TryGetValue( kind, out Type type ) )
                type = typeof(UnidentifiedToken);
            
            return type;
	    }
	}
	
	//Whitespace.token154.cs.part
	public abstract class Whitespace : Atomic
	{
		protected Whitespace()
		{}
	}

	//InlineWhitespace.token155.cs.part
	[RegularExpression(@"[ \t\u00A0]+", TokenPriority.SimpleToken)]
	public sealed class InlineWhitespace
		:
		Whitespace
	{
		public InlineWhitespace()
		{}

		public InlineWhitespace(string value)
		{
			AssignValue(value);
		}
	}

	//LineBreak.token156.cs.part
	[RegularExpression(@"\n|\r\n|\r", TokenPriority.SimpleToken)]
	public sealed class LineBreak
		:
		Whitespace
	{
		public LineBreak()
		{}
	}

	//ZeroWithSpace.token157.cs.part
	[RegularExpression(@"\u200B", TokenPriority.SimpleToken)]
	public sealed class ZeroWithSpace : Whitespace
	{}

	//EmptyToken.token158.cs.part
	public sealed class EmptyToken
	:
		Whitespace
	{
        protected override void SetDefaultText()
        {
            _text = "";
        }
		
		public override string ToString()
		{
			return base.ToString();
		}
	}

	//XmlDocumentToken.token159.cs.part
	public sealed class XmlDocumentToken : Composite
	{
		public XmlDocumentToken(IEnumerable<Token> tokens) : base(tokens)
		{}
	}

	//Elements.Footer.cs

}
