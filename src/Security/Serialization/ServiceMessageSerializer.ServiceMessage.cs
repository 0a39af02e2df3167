/*
 * Carries one remote call or reply: the interface, method name and handle, plus an ordered list of
 * argument or result values. Values are appended with Set and consumed front to back with Get.
 * Both sides must therefore read values in the order and with the types they were written in.
 */
using Serialization.BER;
using System;
using System.Collections.Generic;

namespace Security.Serialization
{
    public abstract class ServiceMessage
    {
        public Type InterfaceType;
        public string MethodName;
        public string Handle;

        public List<object> Elements = new();
        public void Set(Object o)
        {
            Elements.Add(o);
        }

        public T Get<T>()
        {
            // Each call removes the first element. On an empty list this throws
            // ArgumentOutOfRangeException.
            object o = Elements[0];
            Elements.RemoveAt(0);
            T t;
            // Conversions cover the forms values take after decoding. Enums arrive as long and are
            // rebuilt with Enum.ToObject. Arrays arrive as a list of objects; for example,
            // Get<Key[]>() on a List<object> of two Keys yields a Key[2].
            if (o == null)
                t = default;
            else if (typeof(T).IsEnum)
                t = (T)Enum.ToObject(typeof(T), ((long)o));
            else if (o is T)
                t = (T)o;
            else if (typeof(T).IsArray)
            {
               var etype = typeof(T).GetElementType();
               t = (T)GetArray(etype, (IEnumerable<object>)o);
            }
            else
                throw new ArgumentException("E2173-28: unable to process type [" + typeof(T).FullName + "].");
            return t;
        }

        private object GetArray(Type etype, IEnumerable<object> collection)
        {
            // Builds a List of the element type through reflection, type-checks each item as it is
            // added, and then copies the list into a typed array.
            var list = (System.Collections.IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(etype));
            foreach (var e in collection)
            {
                if (etype.IsAssignableFrom(e.GetType()))
                {
                    list.Add(e);
                }
                else
                {
                    throw new ArgumentException("E2173-35: collection element [" + e?.ToString() + "] is not assignable to [" + etype?.ToString() + "].");
                }
            }
            return (new System.Collections.ArrayList(list)).ToArray(etype);
        }
    }
}
