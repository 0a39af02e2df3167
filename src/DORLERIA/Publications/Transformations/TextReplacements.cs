/*
 * Replaces ${name} placeholders in UTF-8 text with properties from the transformation context.
 * Names the context has no value for are left as written and logged as a warning.
 */
#region Using directives

using DORLERIA.Publications.Transformations.Abstract;
using Common;
using System.Text;
using System.Text.RegularExpressions;

#endregion

namespace DORLERIA.Publications.Transformations;

internal class TextReplacements : ContentTransformation
{
	public override async Task Transform(ITransformationContext context, Stream source, Stream destination)
	{
		using var sr = new StreamReader(source, Encoding.UTF8);
		using var ms = new MemoryStream();
		using var sw = new StreamWriter(ms, Encoding.UTF8);
		// Reads the whole source into memory synchronously before any replacement is made.
		string input = sr.ReadToEnd();
		string output = ApplyReplacements(context, input);
		sw.Write(output);
		// The flush must come before rewinding; otherwise text still buffered in the writer would
		// not be in ms yet. Encoding.UTF8 also makes the writer emit a byte-order mark at the
		// start of ms.
		sw.Flush();
		ms.Position = 0;
		await ms.CopyToAsync(destination);
	}

	private string ApplyReplacements(ITransformationContext context, string argument)
	{
		// \w+ allows only word characters, so ${a-b} and ${} stay unchanged; for ${user}, group 1
		// is user and m.Value is the whole placeholder.
		var regex = new Regex(@"\$\{(\w+)\}");
		return regex.Replace(argument, m => EvaluateReplacement(context, m.Groups[1].Value, m.Value));
	}

	private string EvaluateReplacement(ITransformationContext context, string propname, string original)
	{
		var value = context.GetProperty(propname);
		if (value != null) return value;

		Warning(true, $"E4425-04: text replacement property {propname.Quote()} was not supported.");
		return original;
	}
}
