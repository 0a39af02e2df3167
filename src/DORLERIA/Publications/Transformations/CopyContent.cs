/*
 * Passes content through unchanged by copying the source stream to the destination asynchronously;
 * the context is not used.
 */
#region Using directives

using DORLERIA.Publications.Transformations.Abstract;

#endregion

namespace DORLERIA.Publications.Transformations;

public class CopyContent : ContentTransformation
{
	public override Task Transform(ITransformationContext context, Stream source, Stream destination)
	{
		return source.CopyToAsync(destination);
	}
}
