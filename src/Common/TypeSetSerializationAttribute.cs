/*
 * Declares a repeatable class attribute holding a tag range start plus either a major and minor
 * version or a related type-set type.
 */
using System;

namespace Common;

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class TypeSetSerializationAttribute : Attribute
    {
        public int VersionMajor
        {
            get;
        }
        
        public int VersionMinor
        {
            get;
        }

        public int TagRangeBegin
        {
            get;
        }

        public Type TypeSetType
        {
            get;
        }

        /// <summary>
        /// TypeSetType stays null with this constructor; TagRangeBegin defaults to 1.
        /// </summary>
        public TypeSetSerializationAttribute(
            int tagrangebegin = 1,
            int major = 0,
            int minor = 0
            )
        {
            this.TagRangeBegin = tagrangebegin;
            this.VersionMajor = major;
            this.VersionMinor = minor;
        }

        /// <summary>
        /// VersionMajor and VersionMinor stay 0 with this constructor.
        /// </summary>
        public TypeSetSerializationAttribute(
            Type subsettype, int tagrangebegin = 1)
        {
            this.TypeSetType = subsettype;
            this.TagRangeBegin = tagrangebegin;
        }
    }
