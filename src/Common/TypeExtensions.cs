/*
 * Wraps reflection fields and properties behind one abstract member type, and adds Type extension
 * methods. These find assignable types in an assembly, list or look up data members, split a
 * type's name into its namespace and nesting parts, and test a class-inheritance chain. Each
 * lookup turns a FieldInfo or PropertyInfo into a FieldMember or PropertyMember. CreateDataMember
 * throws for any other member kind, so a name that resolves first to a method fails there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common.Implementation;

namespace Common
{
    /// <summary>
    /// Represents a field or property member of a type.
    /// </summary>
    ///
    public abstract class FieldOrPropertyMember
    {
        public abstract string Name { get; }
        public abstract Type Type { get; }
        public abstract Type DeclaringType { get; }
        public abstract MemberInfo Info { get; }

        public abstract bool IsPublic { get; }
        public abstract bool IsStatic { get; }
        public abstract bool IsReadOnly { get; }

        public abstract object GetValue(object o);
        public abstract void SetValue(object o, object value);

        /// <summary>
        /// Two wrappers are equal when they wrap the same MemberInfo, and GetHashCode uses the same
        /// value so both stay consistent in sets and dictionaries.
        /// </summary>
        public override bool Equals(object argument)
        {
            return (argument is FieldOrPropertyMember other) && (Info == other.Info);
        } // method Equals

        public override int GetHashCode()
        {
            return Info.GetHashCode();
        } // method GetHashCode
    } // class FieldOrPropertyMember

    /// <summary>
    /// Represents extension methods for manipulating <c>System.Type</c> objects.
    /// </summary>
    ///
    public static class TypeExtensions
    {
        /// <summary>
        /// Enumerates all the subtypes of a type as found in the assembly of the type.
        /// </summary>
        ///
        /// <param name="type">
        /// Base type.
        /// </param>
        ///
        /// <returns>
        /// Returns an enumeration of all the type definitions that are subtypes of the given
        /// <paramref name="type"/> as found in the assembly of the type.
        /// </returns>
        ///
        public static IEnumerable<Type> GetDerivedTypesWithinAssembly(this Type type)
        {
            // IsAssignableFrom is true for the type itself and for interfaces and abstract types,
            // so the result includes the base type and any non-concrete subtypes.
            var types = type.Assembly.GetTypes();
            return types
                .Where(t => type.IsAssignableFrom(t));
        } // method GetDerivedTypesWithinAssembly

        public static IEnumerable<Type> GetDerivedInterfacesWithinAssembly(this Type type)
        {
            var types = type.Assembly.GetTypes();
            return types
                .Where(t => t.IsInterface && type.IsAssignableFrom(t));
        } // GetDerivedInterfacesWithinAssembly

        public static IEnumerable<Type> GetDerivedTypesWithinAssembly(this Type type, Assembly assembly)
        {
            var types = assembly.GetTypes();
            return types
                .Where(t => type.IsAssignableFrom(t));
        } // method GetDerivedTypesWithinAssembly

        /// <summary>
        /// Includes inherited public instance members. Events, methods and constructors are skipped
        /// because only properties and fields match.
        /// </summary>
        public static IEnumerable<FieldOrPropertyMember> GetDataMembers(this Type type)
        {
            var members = type.GetMembers(BindingFlags.Public | BindingFlags.Instance);
            foreach (var member in members)
            {
                if (member is PropertyInfo property)
                {
                    yield return new PropertyMember(property);
                } // if ...
                else if (member is FieldInfo field)
                {
                    yield return new FieldMember(field);
                } // if ...
            } // foreach ...
        } // method GetDataMembers

        public static IEnumerable<FieldOrPropertyMember> GetDataMembersInDeclaredOrder(this Type argtype)
        {
            Type type;
            var stack = new Stack<Type>();
            var members = new List<FieldOrPropertyMember>();
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;

            type = argtype;
            // Pushes the type and then each base up to the root, so for C : B : object the stack
            // holds C, B, object.
            do
            {
                stack.Push(type);
                type = type.BaseType;
            }
            while (null != type);

            // Stack enumeration yields the last pushed first, giving object, B, C, so base-class
            // members come before derived ones. DeclaredOnly keeps an inherited member from being
            // listed twice.
            foreach (var t in stack)
            {
                // Metadata tokens carry their table number, so within one type all fields sort
                // ahead of all properties, each group in declaration order.
                foreach (var member in t.GetMembers(flags).OrderBy(m => m.MetadataToken))
                {
                    if (member is PropertyInfo property)
                    {
                        members.Add(new PropertyMember(property));
                    } // if ...
                    else if (member is FieldInfo field)
                    {
                        members.Add(new FieldMember(field));
                    } // if ...
                } // foreach ...
            } // foreach ...

            return members;
        } // method GetDataMembersInDeclaredOrder

        public static FieldOrPropertyMember CreateDataMember(this MemberInfo member) 
        {
            if (member is FieldInfo fInfo)
            {
                return new FieldMember(fInfo);
            } // if ...

            if (member is PropertyInfo pInfo)
            {
                return new PropertyMember(pInfo);
            } // if ...

            throw new ArgumentException("E2239-01: cannot create a data-member from [" + member + "].");
        } // method CreateDataMember

        public static FieldOrPropertyMember GetDataMember(this Type type, string fieldOrPropertyName)
        {
            // Matches the name without regard to case and takes the first public instance member
            // found, which may be a method and then makes CreateDataMember throw.
            var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase;
            var member = type.GetMember(fieldOrPropertyName, flags).FirstOrDefault();
            if (null == member) 
            {
                throw new ArgumentException("E2239-02: data member " + fieldOrPropertyName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found on type [" + type.FullName + "].");
            } // if ...

            return member.CreateDataMember();
        } // method GetDataMember

        public static FieldOrPropertyMember TryGetDataMember(this Type type, string fieldOrPropertyName)
        {
            // Uses the default lookup, which is case-sensitive and also finds static members. A
            // missing name returns null, but a name that matches a method still throws.
            var member = type.GetMember(fieldOrPropertyName).FirstOrDefault();
            return (null != member) ? member.CreateDataMember() : null;
        } // method TryGetDataMember

        /// <summary>
        /// For a type Inner nested in Outer within namespace A.B, this yields A, B, Outer, Inner.
        /// Name keeps any generic arity suffix such as List`1.
        /// </summary>
        public static IEnumerable<string> GetTypeNameElements(this Type type)
        {
            IEnumerable<string> entity = new[] { type.Name };

            while (null != type.DeclaringType)
            {
                type = type.DeclaringType;
                entity = (new[] { type.Name }).Concat(entity);
            } // while ...

            // Taken from the outermost declaring type after the loop. It is null for the global
            // namespace, which then adds nothing.
            var ns = type.Namespace;
            if (null != ns)
            {
                entity = ns.Split('.').Concat(entity);
            } // if ...

            return entity;
        } // method GetTypeNameElements

        /// <summary>
        /// Checks only the class chain and counts the type itself, so an implemented interface
        /// gives false, as does a null type.
        /// </summary>
        public static bool IsDerivedFrom(this Type type, Type fromtype)
        {
            while (null != type)
            {
                if (type == fromtype)
                {
                    return true;
                } // if ...

                type = type.BaseType;
            } // while ...

            return false;
        } // method IsDerivedFrom
    } // static class TypeExtensions
} // namespace Common
