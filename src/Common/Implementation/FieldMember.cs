/*
 * Adapts a reflection FieldInfo to the FieldOrPropertyMember members by forwarding name, types,
 * visibility, static-ness and value reads and writes to it. IsReadOnly is false for every field,
 * and Name reads through Info, which returns the same FieldInfo.
 */
using System;
using System.Reflection;

namespace Common.Implementation
{
    public class FieldMember : FieldOrPropertyMember
    {
        private FieldInfo _info;

        public override string Name => this.Info.Name;

        public override Type Type => _info.FieldType;

        public override Type DeclaringType => _info.DeclaringType;

        public override MemberInfo Info => _info;

        public override bool IsPublic => _info.IsPublic;

        public override bool IsStatic => _info.IsStatic;

        public override bool IsReadOnly => false;

        public FieldMember(FieldInfo info) => _info = info;

        public override object GetValue(object o) => _info.GetValue(o);

        public override void SetValue(object o, object value)
        {
            _info.SetValue(o, value);
        }
    }
}
