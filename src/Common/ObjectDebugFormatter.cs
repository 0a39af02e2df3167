/*
 * Walks an object graph by reflection into indented text: ToDebugString handles simple values
 * directly, AppendObject expands objects and collections, AppendValue decides per member between
 * one line and a nested block, and GetMembers supplies the members. A shared set of the objects on
 * the current path, together with a depth limit, keeps the recursion finite.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Common
{
    /// <summary>
    /// Prints an object for the log: a value on one line, any other object as one line per public
    /// field and property ("Name = value"), with nested objects and collection items indented below
    /// their name.
    /// </summary>
    public static class ObjectDebugFormatter
    {
        private const string Indent = "    ";
        /// <summary>
        /// Nesting deeper than this, and an object met again inside itself, print through ToString().
        /// </summary>
        private const int MaxDepth = 4;
        /// <summary>
        /// Collections print at most this many items, then a "- ..." line.
        /// </summary>
        private const int MaxItems = 100;

        public static string ToDebugString(this object argument)
        {
            if (IsSimple(argument))
            {
                return FormatSimple(argument);
            }

            var text = new StringBuilder();
            // The path set compares by reference, so distinct objects that are Equal still both
            // expand.
            AppendObject(text, argument, "", 0, new HashSet<object>(ReferenceEqualityComparer.Instance));
            // Every line ends with a newline from AppendLine; only the final one is cut.
            return text.ToString().TrimEnd('\r', '\n');
        }

        private static void AppendObject(StringBuilder text, object value, string indent, int depth, HashSet<object> path)
        {
            // Depth 0 is the top object, so levels 0 to 4 expand and a value at depth 5 prints as
            // "[ToString()]"; a failed Add means the value is already an ancestor, that is, a
            // cycle.
            if (MaxDepth < depth || !path.Add(value))
            {
                text.Append(indent).Append('[').Append(value).AppendLine("]");
                return;
            }

            if (value is IEnumerable items)
            {
                var count = 0;
                foreach (var item in items)
                {
                    // The post-increment lets items 0 to 99 through; the 101st item writes the
                    // ellipsis and ends the loop.
                    if (MaxItems <= count++)
                    {
                        text.Append(indent).AppendLine("- ...");
                        break;
                    }
                    AppendValue(text, "-", item, false, indent, depth, path);
                }
            }
            else
            {
                foreach (var (name, item, compact) in GetMembers(value))
                {
                    AppendValue(text, name, item, compact, indent, depth, path);
                }
            }

            // Only ancestors stay in the set, so an object reached twice through different
            // branches expands both times; only an object met again inside itself is cut short.
            path.Remove(value);
        }

        private static void AppendValue(StringBuilder text, string name, object value, bool compact, string indent, int depth, HashSet<object> path)
        {
            if (compact || IsSimple(value))
            {
                // Compact members print through ToString without quotes; collection items use "-
                // value", members "Name = value".
                text.Append(indent).Append(name).Append(name == "-" ? " " : " = ").AppendLine(compact ? Convert.ToString(value, CultureInfo.InvariantCulture) : FormatSimple(value));
            }
            else
            {
                // A complex collection item gets a bare "-" line with its members below, one
                // indent deeper.
                text.Append(indent).Append(name).AppendLine(name == "-" ? "" : ":");
                AppendObject(text, value, indent + Indent, depth + 1, path);
            }
        }

        /// <summary>
        /// Public instance fields, then readable public instance properties without index; a getter
        /// that throws gives the name of its exception as the value.
        /// </summary>
        private static IEnumerable<(string, object, bool)> GetMembers(object value)
        {
            var type = value.GetType();

            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                yield return (field.Name, field.GetValue(value), field.IsDefined(typeof(ObjectDebugCompactAttribute), true));
            }

            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                object item;
                try
                {
                    item = property.GetValue(value);
                }
                catch (Exception x)
                {
                    // Reflection wraps a getter's exception in TargetInvocationException, so the
                    // inner one is named, e.g. "(NullReferenceException)".
                    item = "(" + ((x as TargetInvocationException)?.InnerException ?? x).GetType().Name + ")";
                }
                yield return (property.Name, item, property.IsDefined(typeof(ObjectDebugCompactAttribute), true));
            }
        }

        private static bool IsSimple(object value)
        {
            if (value == null)
            {
                return true;
            }

            var type = value.GetType();

            // The last clause treats an object that has no public fields or readable properties
            // and is not a collection as a value, so it prints through ToString rather than as an
            // empty block.
            return type.IsPrimitive || type.IsEnum || value is string || value is decimal || value is DateTime ||
                value is DateTimeOffset || value is TimeSpan || value is Guid || value is Type || value is Uri ||
                value is Version || value is byte[] || value is Delegate || value is MemberInfo ||
                type.IsDefined(typeof(ObjectDebugCompactAttribute), true) ||
                (!(value is IEnumerable) && !GetMembers(value).Any());
        }

        private static string FormatSimple(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case string text:
                    return "\"" + text + "\"";
                case byte[] bytes:
                    // Byte arrays print as one hex string, such as "0AFF" for bytes 10 and 255.
                    return Convert.ToHexString(bytes);
                case DateTime time:
                    return time.ToString("o", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
