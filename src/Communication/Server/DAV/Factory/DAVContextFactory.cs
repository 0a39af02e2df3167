/*
 * Builds a DAVContext for one HTTP request. The With methods store arguments and return the
 * factory for chaining. Binding, path, If condition and action selector are each resolved lazily
 * on first use, so With calls made after the first CreateContext do not change them. CreateContext
 * fills the context from these values, then has the selector choose the action once the context is
 * complete.
 */
using System;
using System.Web;

using Communication.Server.DAV;
using Communication.Server.DAV.Abstract;
using Communication.Interfaces;

namespace Communication.Server.DAV.Factory
{
	public class DAVContextFactory : DAVObjectBase
	{
		private string _pathargument;

		private object _bindingargument;

		private readonly Lazy<IDAVFileSystemBinding> _binding;

		private readonly Lazy<IDAVActionSelector> _selector;

		private readonly Lazy<DAVCondition> _condition;

		protected HttpContextBase Context { get; }

		protected string BaseURI { get; private set; }

		protected IDAVFileSystemBinding Binding => _binding.Value;

		protected DAVCondition Condition => _condition.Value;

		protected string[] Path => _path.Value;

		private IWebBrowserSession _sessionargument;

		private IDAVActionSelector _customselector;

		private readonly Lazy<string[]> _path;

		protected string Prefix { get; private set; }

		private IDAVActionSelector Selector => _selector.Value;

		public DAVContextFactory(HttpContextBase context)
		{
			Context = context ?? throw new ArgumentNullException("context");
			_binding = new Lazy<IDAVFileSystemBinding>(ValidateBinding);
			_selector = new Lazy<IDAVActionSelector>(ValidateSelector);
			_condition = new Lazy<DAVCondition>(ValidateCondition);
			_path = new Lazy<string[]>(ValidatePath);
		}

		public DAVContextFactory WithBinding(object argument)
		{
			_bindingargument = argument;
			return this;
		}

		public DAVContextFactory WithBaseURI(string argument)
		{
			BaseURI = argument;
			return this;
		}

		public DAVContextFactory WithPath(string argument)
		{
			_pathargument = argument;
			return this;
		}

		public DAVContextFactory WithSession(IWebBrowserSession argument)
		{
			_sessionargument = argument;
			return this;
		}

		public DAVContextFactory WithSelector(IDAVActionSelector selector)
		{
			_customselector = selector;
			return this;
		}

		/// <summary>
		/// Unwraps factories until a binding appears; a factory may return another factory, which
		/// is created in turn. Null ends with the required error and any other object with the
		/// cannot-use error. The Lazy keeps a thrown exception and rethrows it on later reads.
		/// </summary>
		private IDAVFileSystemBinding ValidateBinding()
		{
			object candidate = _bindingargument;
			while (true)
			{
				if (!(candidate is IDAVFileSystemBinding result))
				{
					if (!(candidate is Communication.Interfaces.DAV.IDAVFileSystemBindingFactory davFileSystemBindingFactory))
					{
						break;
					}
					candidate = davFileSystemBindingFactory.Create();
					continue;
				}
				return result;
			}
			if (candidate == null)
			{
				throw new ArgumentException("E4320-13: DAV binding is required.");
			}
			throw new ArgumentException("E4320-14: DAV cannot use [" + candidate?.ToString() + "].");
		}

		private string[] ValidatePath()
		{
			// An explicit path wins over the request path; a blank one becomes the empty string,
			// and the text is normalized to Unicode form C before being split into segments.
			string path = _pathargument ?? Context.Request.Path;
			if (string.IsNullOrWhiteSpace(path))
			{
				path = string.Empty;
			}
			if (path != null && !path.IsNormalized())
			{
				path = path.Normalize();
			}
			return Common.PathBuilder.Parse(path).ToArray();
		}

		private DAVCondition ValidateCondition()
		{
			DAVCondition result;
			string header = Context.Request.Headers["If"];
			// Any present If header, even an empty one, goes to the parser; only an absent header
			// yields an empty condition.
			if (header != null)
			{
				DAVConditionParser parser = new DAVConditionParser();
				result = parser.Parse(header);
			}
			else
			{
				result = new DAVCondition();
			}
			return result;
		}

		private IDAVActionSelector ValidateSelector() => _customselector ?? new DAVActionSelector();

		/// <summary>
		/// Binding serves as both Binding and FileSystem, and a WithBaseURI value must be an
		/// absolute URI or the Uri constructor throws.
		/// </summary>
		public DAVContext CreateContext()
		{
			// A base URI given by WithBaseURI wins; otherwise it is the host of the request.
			DAVContext davContext = new DAVContext
			{
				Context = Context,
				Binding = Binding,
				FileSystem = Binding,
				BaseURI = new Uri(BaseURI ?? Common.UriConverter.ConstructHostUri(Context.Request.Url, Common.PathBuilder.Parse(Prefix ?? string.Empty), null)),
				Session = _sessionargument,
				Precondition = Condition,
				Path = Path
			};
			davContext.Action = Selector.SelectAction(davContext);
			return davContext;
		}
	}
}
