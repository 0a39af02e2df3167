namespace Common;

using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public static class ExceptionExtensions
{
    static private readonly MethodInfo _preservestacktrace = typeof(Exception).GetMethod("InternalPreserveStackTrace", BindingFlags.NonPublic | BindingFlags.Instance);
    static private readonly FieldInfo _innerexception = typeof(Exception).GetField("_innerException", BindingFlags.NonPublic | BindingFlags.Instance);

    /// <summary>
    /// The messages of the exception and of its inner exceptions, one per line, outermost first.
    /// An AggregateException gives its own message (without the inner messages that .NET appends
    /// to it) and then those of each of its inner exceptions. Null gives null.
    /// ParseSummaryErrorMessage reads this text back.
    /// </summary>
    public static string ToSummaryString(this Exception exception)
    {
        if (exception == null)
        {
            return null;
        }

        var lines = new List<string>();
        AddSummary(exception, lines);
        return lines.ToSeparatorList("\n");
    }

    private static void AddSummary(Exception exception, List<string> lines)
    {
        if (exception is AggregateException aggregate)
        {
            string message = aggregate.Message;
            string appended = aggregate.InnerExceptions.Select(e => " (" + e.Message + ")").ToSeparatorList(string.Empty);
            lines.Add(message.EndsWith(appended) ? message.Substring(0, message.Length - appended.Length) : message);
            foreach (var inner in aggregate.InnerExceptions)
            {
                AddSummary(inner, lines);
            }
        }
        else
        {
            lines.Add(exception.Message);
            if (exception.InnerException != null)
            {
                AddSummary(exception.InnerException, lines);
            }
        }
    }

    /// <summary>
    /// Unwraps an AggregateException with a single inner exception (after flattening) and a
    /// TargetInvocationException, repeatedly, down to the exception that says what went wrong.
    /// An AggregateException of several exceptions is returned as it is.
    /// </summary>
    public static Exception PruneToSignificant(this Exception exception)
    {
        for (; ; )
        {
            if (exception is AggregateException aggregate && aggregate.Flatten().InnerExceptions is { Count: 1 } inner)
            {
                exception = inner[0];
            }
            else if (exception is TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            else
            {
                return exception;
            }
        }
    }

    /// <summary>
    /// Keeps the stack trace an exception already has when it is thrown again with
    /// <c>throw e.PreserveStackTrace();</c>, as <c>throw;</c> would. Returns the exception.
    /// </summary>
    public static T PreserveStackTrace<T>(this T exception) where T : Exception
    {
        _preservestacktrace?.Invoke(exception, null);
        return exception;
    }

    /// <summary>
    /// None gives null, one gives that exception, several give an AggregateException of them.
    /// </summary>
    public static Exception CombineToOne(this IEnumerable<Exception> exceptions)
    {
        var list = exceptions.ToList();
        switch (list.Count)
        {
            case 0: return null;
            case 1: return list[0];
            default: return new AggregateException(list);
        }
    }

    /// <summary>
    /// Reads an error text written by ToSummaryString (typically by a remote host) back into a
    /// chain of exceptions, one per non-empty line, the first line outermost, each of the given
    /// type (ApplicationException by default; it needs a constructor taking the message). The
    /// chain becomes the innermost exception of the given exception, which is returned; without
    /// one the chain itself is returned. An empty text adds nothing.
    /// </summary>
    public static Exception ParseSummaryErrorMessage(this Exception exception, string text, Type type = null)
    {
        type = type ?? typeof(ApplicationException);
        Exception chain = null;

        foreach (var line in (text ?? string.Empty).Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Length > 0).Reverse())
        {
            var parsed = (Exception)Activator.CreateInstance(type, line);
            _innerexception.SetValue(parsed, chain);
            chain = parsed;
        }

        if (exception == null || chain == null)
        {
            return exception ?? chain;
        }

        Exception innermost = exception;
        while (innermost.InnerException != null)
        {
            innermost = innermost.InnerException;
        }
        _innerexception.SetValue(innermost, chain);
        return exception;
    }
}
