/*
 * Declares the attribute that marks an interface or class for the object factory, with an optional
 * Priority and Mode; ObjectFactory.GetFactoryAttribute substitutes a parameterless instance when a
 * type has none.
 */
using Common.Implementation;
using System;

namespace Common
{
    /// <summary>
    /// Marks a type that is served by the <see cref="ObjectFactory"/>.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class)]
    public class ObjectFactoryAttribute : Attribute
    {
        public int Priority
        {
            get;
        }
        public ObjectFactoryMode Mode
        {
            get;
        }
        /// <summary>
        /// Leaves Priority at 0 and Mode at the enum's default value.
        /// </summary>
        public ObjectFactoryAttribute()
        {
        }

        public ObjectFactoryAttribute(int priority)
        {
            this.Priority = priority;
        }

        public ObjectFactoryAttribute(ObjectFactoryMode mode, int priority = 0)
        {
            this.Mode = mode;
            this.Priority = priority;
        }
    }

}
