/*
 * Base for content transformations: subclasses implement Transform to read from a source stream
 * and write to a destination stream. They share a Warning helper that logs only when its condition
 * is true.
 */
#region Using directives

using Common;

#endregion

namespace DORLERIA.Publications.Transformations.Abstract;

public abstract class ContentTransformation : IContentTransformation
{
	public abstract Task Transform(ITransformationContext context, Stream source, Stream destination);

	protected void Warning(bool condition, string message, params object[] data)
	{
		if (condition)
			Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
	}
}
