/*
 * Base class for HTML writers. It keeps a stack of open elements and decides what reaches the
 * abstract Emit methods. Begin pushes an element, End pops until that element is closed, and
 * Finish closes everything. Cloaking elements silence the output for their whole subtree. Plain
 * text can have {key} resource placeholders replaced through ResourceManager; the result is parsed
 * again as markup through HtmlRewriter, which calls back into this writer. The active shape is
 * separate state that is swapped through SetShape, typically by HtmlShapeContext.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Common.Html
{
	/// <summary>Abstract Html writer class.</summary>
	public abstract class HtmlWriterBase : IHtmlWriterShape, IHtmlWriter
	{
		protected class State
		{
			/// <summary>
			/// Set only on the outermost cloaking element, so only its Pop lifts the cloak.
			/// </summary>
			public bool HasCloaked = false;

			public HtmlElement Element { get; private set; }

			public bool NoMUI { get; }

			public State(State parent, HtmlElement element)
			{
				this.Element = element;
				// NoMUI is inherited, so a "nomui" class switches off translation for the element
				// and all its descendants.
				this.NoMUI = parent?.NoMUI == true || Element.HasClass("nomui");
			}
		}

		bool _iscloaked;
		HtmlShape _activeshape;
		
		/// <summary>
		/// Stack enumeration runs from the innermost open element outward.
		/// </summary>
		public IEnumerable<HtmlElement> Anchestors { get { return _stack.Select(e=>e.Element); } }

		public HtmlWriterBase()
		{
			_activeshape = new HtmlSectionShape();
		}
		
		public IHtmlResourceManager ResourceManager { get; set; }
		
		Stack<State> _stack = new Stack<State>();
		
		State Top
		{
			get
			{
				return 0 < _stack.Count ? _stack.Peek() : null;
			}
		}
		
		protected virtual bool Verbose => false;
		
		public virtual bool SupportShape(HtmlShape shape)
		{
			// True when the given shape is of the active shape's type or a subtype of it; a null
			// shape always gives false.
			return (shape != null) && _activeshape.GetType().IsAssignableFrom(shape.GetType());
		}
		
		/// <summary>
		/// Install the given shape and return the one that preceded it.
		/// </summary>
		public HtmlShape SetShape(HtmlShape shape)
		{
			var result = _activeshape;
			_activeshape = shape ?? throw new ArgumentNullException();
			return result;
		}
		
		public HtmlElement Begin(HtmlElement element)
		{
			if(Verbose) Log.Highlight("[{0,-30}] +++ {1}", this, element.TagName);
			Push(element);
			return element;
		}
		
		public void End(HtmlElement element)
		{
			Unwind(element);
			if(Verbose) Log.Highlight("[{0,-30}] --- {1}", this, element.TagName);
		}
		
		public void Finish() => Unwind(null);

		public HtmlContainer Start(HtmlElement element) => new HtmlContainer(this, element);

		public void WriteSpace() => Write(" ", HtmlTextKind.raw);

		/// <summary>
		/// When cloaked, text of every kind is discarded. itext wraps the text in braces, so
		/// Write("title", itext) looks up the resource key "title".
		/// </summary>
		public virtual void Write(string text, HtmlTextKind tkind = HtmlTextKind.plain)
		{
			if(!_iscloaked)
			{
				if (tkind == HtmlTextKind.itext)
					WriteTranslateResources("{" + text + "}");
				else if (tkind == HtmlTextKind.plain)
					WriteTranslateResources(text);
				else if (tkind == HtmlTextKind.raw)
					EmitRaw(text);
				else
					throw new ArgumentException("text kind " + tkind + " is notsupported.");
			}
		}

		protected virtual void EmitBeginElement(HtmlElement element)
		{
			// xmlns attributes are skipped, and every other pair is passed to EmitAttribute in
			// dictionary order.
			foreach(var elem in element.Attributes.ToList())
				if(elem.Key == "xmlns")
					continue;
				else
					EmitAttribute(elem.Key, elem.Value);
		}

		protected virtual void EmitAttribute(string key, string value)
		{
		}

		protected virtual bool EmitEndElement(HtmlElement element)
		{
			return 0 == this._stack.Count;
		}
		
		protected abstract void EmitText(string text);
		
		protected abstract void EmitRaw(string text);
		
		protected virtual void EmitFlush()
		{
		}
		
		private void WriteTranslateResources(string text)
		{
			var editted = (string)null;
			var count = 0;
			// Translation runs only with an open element that is not nomui and a resource manager
			// present; with an empty stack, Top is null and the ?? true skips it.
			if(!(this.Top?.NoMUI ?? true) && ResourceManager != null){
				// The text is XML-escaped first and translations are inserted unescaped, so the
				// result is well-formed markup. Example: "a<b {k}" with k mapped to "<b>B</b>"
				// becomes "a&lt;b <b>B</b>", written as text "a<b " plus a Bold element.
				editted = new Regex("\\{([a-z0-9\\.\\-_}]+)\\}", RegexOptions.IgnoreCase).Replace(
					System.Security.SecurityElement.Escape(text),
					m => { count++; return this.EvaluateResource(m); });
			}else {
				editted = text;
			}
			if(0 < count){
				// The rewriter's text calls re-enter Write. An unresolved key is wrapped in a
				// nomui span, so its braces are not matched again.
				new HtmlRewriter().WriteFragmentHtmlText(this,editted);
				return;
			}
			// With no placeholder replaced, the original unescaped text is emitted.
			EmitText(text);
		}

		private string EvaluateResource(System.Text.RegularExpressions.Match match)
		{
			var key = match.Groups[1].Value;
			var text = null as string;
			if(ResourceManager == null || (text = ResourceManager.TranslateResourceIdentifier(key)) == null){
				text = "<span class='UnresolvedResource nomui'>" + match.Value + "</span>";
			}
			return text;
		}

		private HtmlElement Push(HtmlElement element)
		{
			var state = new State(Top, element);
			// Cloaking starts only when not already cloaked, so nested cloaking elements leave
			// HasCloaked false.
			if (element is CloakingHtmlElement && !_iscloaked)
			{
				state.HasCloaked = true;
				_iscloaked = true;
			}
			_stack.Push(state);
			// Checked after the flag is set, so the cloaking element's own begin tag is suppressed
			// as well.
			if(!_iscloaked) EmitBeginElement(Top.Element);
			return Top.Element;
		}
		
		private HtmlElement Pop()
		{
			var popped = Top.Element;
			var hascloaked = Top.HasCloaked;
			_stack.Pop();
			
			// Tested before the flag is cleared, so the end tag of the cloaking element is
			// suppressed too.
			if(!_iscloaked) EmitEndElement(popped);
			if(hascloaked) this._iscloaked = false;
			// EmitFlush runs each time the stack becomes empty, after the last end element.
			if(!_stack.Any()) EmitFlush();
			
			return popped;
		}

		/// <summary>
		/// Pops until the given element has been popped. If it isn't open, or is null as in Finish,
		/// every open element is closed.
		/// </summary>
		private void Unwind(HtmlElement element)
		{
			while(_stack.Any()) if(Pop() == element) break;
		}
	}
}
