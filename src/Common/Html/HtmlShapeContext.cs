using System;

namespace Common.Html
{
	/// <summary>
	/// Control the graph context of an Html-Shape during a write action. Use a using statement to use this type.
	/// </summary>
	public class HtmlShapeContext : IDisposable
	{
		readonly IHtmlWriterShape _writer;
		readonly HtmlShape _previous;

		public HtmlShapeContext(IHtmlWriterShape writer, HtmlShape shape)
		{
			_writer = writer;
			// SetShape returns the shape being replaced, which Dispose restores; nesting must be
			// disposed in reverse order.
			_previous = _writer.SetShape(shape);
		}

		public void Dispose()
		{
			_writer.SetShape(_previous);
		}
	}
}
