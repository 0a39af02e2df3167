/*
 * Adapts a reflection PropertyInfo to the FieldOrPropertyMember members, taking visibility and
 * static-ness from the public get accessor that GetGetMethod() returns. A property counts as
 * read-only only when it can be read but not written, so a write-only property is not read-only.
 */
using System;
using System.Reflection;

namespace Common.Implementation
{
    public class PropertyMember : FieldOrPropertyMember
    {
        private PropertyInfo _info;

        public override string Name => this.Info.Name;

        public override Type Type => _info.PropertyType;

        public override Type DeclaringType => _info.DeclaringType;

        public override MemberInfo Info => _info;

        public override bool IsPublic => _info.GetGetMethod().IsPublic;

        public override bool IsStatic => _info.GetGetMethod().IsStatic;

        public override bool IsReadOnly => _info.CanRead && !_info.CanWrite;

        public PropertyMember(PropertyInfo info) => _info = info;

        public override object GetValue(object o) => _info.GetValue(o);

        public override void SetValue(object o, object value)
        {
            _info.SetValue(o, value);
        }
    }
}
