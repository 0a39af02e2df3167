/*
 * Creates objects of a type that is either given directly or resolved from a qualified name
 * through PartialTypeResolver. The type, the factory mode and the singleton are all computed
 * lazily on first use. The mode comes from the type's factory attribute via
 * ObjectFactory.GetFactoryAttribute, and any mode other than MultipleInstance makes CreateInstance
 * hand out one shared object. Depending on the mode, that shared object is either built once with
 * Activator or read from the type's public static Instance property.
 */
using System;
using System.Reflection;
using Common.Exceptions;

namespace Common.Implementation
{
    internal class ObjectClassFactory
    {
        private readonly Lazy<Type> _instancetype;
        private readonly Lazy<object> _singletoninstance;
        private readonly Lazy<ObjectFactoryMode> _mode;

        public Type InstanceType => _instancetype.Value;

        public string QualifiedName  { get; }

        public bool IsSingleton => ObjectFactoryMode.MultipleInstance != this.Mode;

        protected object SingletonInstance => _singletoninstance.Value;

        public bool IsConfigurable { get; set; }

        public ObjectFactoryMode Mode => _mode.Value;

        private ObjectClassFactory(Func<Type> classtypefactory)
        {
            this._instancetype = new Lazy<Type>(classtypefactory);
            // These Lazy fields chain: reading Mode reads InstanceType, and the singleton reads
            // Mode, so nothing is resolved until one of them is first touched.
            this._singletoninstance = new Lazy<object>(ValidateSingleton);
            this._mode = new Lazy<ObjectFactoryMode>(ValidateMode);
        }

        public ObjectClassFactory(Type instancetype)
            : this(() => instancetype)
        {
        }
        
        public ObjectClassFactory(string qname)
            : this(() => ResolveInstanceType(qname))
        {
            this.QualifiedName = qname;

            // Reading IsSingleton here forces Mode and therefore InstanceType, so a name that
            // cannot be resolved throws from this constructor rather than at the first
            // CreateInstance.
            if (this.IsSingleton)
            {
                // For a type built by name, the singleton is obtained through ValidateSingleton,
                // which honours the type's factory mode.
                _singletoninstance = new Lazy<object>(ValidateSingleton);
            }
        }

        private ObjectFactoryMode ValidateMode()
        {
            return ObjectFactory.GetFactoryAttribute(InstanceType).Mode;
        }

        private object ValidateSingleton()
        {
            // Reached only through SingletonInstance. MultipleInstance throws because such a type
            // has no shared object, and a mode value outside the three handled ones is rejected.
            switch (this.Mode)
            {
                case ObjectFactoryMode.MultipleInstance:
                    throw new InvalidOperationException("E4259-12: not a singleton.");

                case ObjectFactoryMode.SingletonInstance:
                    return this.CreateSomeInstance();

                case ObjectFactoryMode.InstanceProperty:
                    return GetInstanceProperty();

                default:
                    throw new ArgumentException("E4259-11: object factory mode " + this.Mode.ToString() + " was not accepted.");
            }
        }

        public object CreateInstance(params object[] ctorarguments)
        {
            // For singletons ctorarguments are ignored, and every call returns the one object the
            // Lazy built on first access. In SingletonInstance mode that object came from the
            // constructor Activator picks for an empty argument list.
            if (this.IsSingleton)
            {
                return SingletonInstance;
            }

            return this.CreateSomeInstance(ctorarguments);
        }

        private static Type ResolveInstanceType(string qname)
        {
            if (!PartialTypeResolver.TryResolve(qname, null, out Type resolvedtype))
            {
                throw new ArgumentException("E2060-01: object factory could not resolve type reference " + qname.SQLIDQuote() + ".");
            }

            return resolvedtype;
        }

        private object CreateSomeInstance(params object[] ctorarguments)
        {
            return Activator.CreateInstance(this.InstanceType, ctorarguments);
        }

        private object GetInstanceProperty()
        {
            BindingFlags bindingflags = BindingFlags.Static | BindingFlags.Public;

            object result;
            // Only a public static property named Instance qualifies; a missing property and a
            // null value fail with different exception types.
            PropertyInfo propertyinfo = InstanceType.GetProperty("Instance", bindingflags);
            if (null != propertyinfo)
            {
                result = propertyinfo.GetValue(null);
                if (null == result)
                {
                    throw new ObjectFactoryException("E4259-15: object-factory class-type " + this.InstanceType.FullName.SQLIDQuote() + " instance unavailable.");
                }
            }
            else
            {
                throw new ArgumentException("E4259-14: object-factory class-type " + this.InstanceType.FullName.SQLIDQuote() + " does not have a " + "Instance".Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " property.");
            }

            return result;
        }
    }
}
