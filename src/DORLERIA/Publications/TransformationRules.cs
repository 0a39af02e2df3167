/*
 * Holds configured transformation rules and turns them into content transformations for a file
 * path. Rules are stored as plain entries of kind and pattern. The first time ContentRules is
 * read, they are validated into compiled wildcard rules; only the TextReplacements kind is
 * accepted, and any other kind is only logged as a warning. GetContentTransformations matches each
 * compiled pattern against the last path segment and creates a new transformation instance for
 * each match.
 */
#region Using directives

using DORLERIA.Changes;
using DORLERIA.Publications.Transformations;
using Common;
using System.Text.RegularExpressions;

#endregion

namespace DORLERIA.Publications;

public class TransformationRule
{
	public string ApplyTo;
	public string Kind;
	public int Priority;
}

public class TransformationRules
{
	protected class WildcardRule
	{
		public WildcardRule(Type type, string applyto)
		{
			TransformationType = type;
			// WildcardFactory turns the applyto text into a single Regex.
			Pattern = WildcardFactory.BuildWildcardsFromList(applyto);
		}

		public Regex Pattern { get; }
		public Type TransformationType { get; }
	}

	private readonly List<TransformationRule> _items;
	private readonly Lazy<WildcardRule[]> _contentrules;

	public List<TransformationRule> Items => _items;
	protected IEnumerable<WildcardRule> ContentRules => _contentrules.Value;

	public TransformationRules()
	{
		_items = new List<TransformationRule>();
		// The Lazy builds the compiled rules on first access and caches them, so rules added by
		// AddRule after that point are never matched.
		_contentrules = new Lazy<WildcardRule[]>(ValidateContentRules);
	}

	protected void Warning(bool condition, string message, params object[] data)
	{
		if (condition)
			Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message).WithData(data).Submit();
	}

	private WildcardRule[] ValidateContentRules()
	{
		return _items.SelectMany(ValidateContentRule).ToArray();
	}

	/// <summary>
	/// Yields zero or one wildcard rule, which lets SelectMany drop unsupported kinds.
	/// </summary>
	private IEnumerable<WildcardRule> ValidateContentRule(TransformationRule rule)
	{
		if (rule.Kind == nameof(TextReplacements))
		{
			yield return new WildcardRule(typeof(TextReplacements), rule.ApplyTo);
		}
		else
		{
			Warning(true, $"M4425-01: transformation kind {rule.Kind.Quote()} was not supported.");
		}
	}

	public void AddRule(string kind, string applyto)
	{
		_items.Add(new TransformationRule { Kind = kind, ApplyTo = applyto });
	}

	public IEnumerable<IContentTransformation> GetContentTransformations(string[] relativepath)
	{
		// Only the last element of relativepath is tested, so an empty array throws from Last();
		// the results follow rule order, and a name that matches two rules yields two instances.
		return ContentRules.Where(r => r.Pattern.IsMatch(relativepath.Last()))
			.Select(r => Activator.CreateInstance(r.TransformationType)).OfType<IContentTransformation>();
	}
}
