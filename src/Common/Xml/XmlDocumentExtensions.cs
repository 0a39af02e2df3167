/*
 * Extension methods that read and write typed attributes directly on XmlElement nodes, plus
 * loading a document from bytes and printing an element as indented text. XmlElement.GetAttribute
 * returns an empty string for a missing attribute, so each reader treats missing and blank alike,
 * then returns the supplied default when optional or throws XmlAttributeException. Dates are
 * written in UTC round-trip format and read back with that same format.
 */
using Common.Exceptions;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Common.Xml
{
    public static class XmlDocumentExtensions
    {
        public static String ToIndentedXml(this XmlElement element)
        {
            var sb = new StringBuilder();
            // Disposing the writer flushes it into the StringBuilder, so the string is read only
            // after the using block ends.
            using ( var writer = XmlWriter.Create( sb, new XmlWriterSettings { OmitXmlDeclaration = true, Indent = true } ) )
            {
                element.WriteTo( writer );
            }

            return sb.ToString();
        }

        public static string ReadAttributeString( this XmlElement element, string attribute, bool optional = false, string defaultvalue = null )
        {
            var value = element.GetAttribute( attribute );
            // Missing, empty and whitespace-only values all take this branch; a value with content
            // is returned untrimmed.
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    value = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E3464-02: attribute " + attribute.Quote() + " required." );
                }
            }
            return value;
        }

        public static long ReadAttributeLong( this XmlElement element, string attribute, bool optional = false, long defaultvalue = 0 )
        {
            var value = element.GetAttribute( attribute );
            long result;
            // Values with content go to Int64.TryParse with integer style, which allows
            // surrounding whitespace and a leading sign: " -42 " gives -42, while "4.2" throws
            // E3552-04.
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    result = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E3552-03: attribute " + attribute.Quote() + " required." );
                }
            }
            else if ( !Int64.TryParse( value, out result ) )
            {
                throw new XmlAttributeException( "E3552-04: attribute " + attribute.Quote() + " integer value required." );
            }
            return result;
        }

        public static Int32 ReadAttributeInt32( this XmlElement element, string attribute, bool optional = false, Int32 defaultvalue = 0 )
        {
            var value = element.GetAttribute( attribute );
            Int32 result;
            // Same rules as ReadAttributeLong but limited to the Int32 range, so "3000000000"
            // fails to parse and throws.
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    result = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E4848-03: attribute " + attribute.Quote() + " required." );
                }
            }
            else if ( !Int32.TryParse( value, out result ) )
            {
                throw new XmlAttributeException( "E4848-04: attribute " + attribute.Quote() + " integer value required." );
            }
            return result;
        }

        public static Double ReadAttributeDouble( this XmlElement element, string attribute, bool optional = false, Double defaultvalue = 0 )
        {
            // Parsing uses the invariant culture with exponents and thousands separators, so
            // "1,500" reads as 1500 and "2.5e2" as 250.
            var value = element.GetAttribute( attribute );
            Double result;
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    result = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E3561-13: attribute " + attribute.Quote() + " required." );
                }
            }
            else if ( !Double.TryParse( value, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out result ) )
            {
                throw new XmlAttributeException( "E3561-14: attribute " + attribute.Quote() + " integer value required." );
            }
            return result;
        }

        public static Boolean ReadAttributeBoolean( this XmlElement element, string attribute, bool optional = false, Boolean defaultvalue = false )
        {
            var value = element.GetAttribute( attribute );
            Boolean result;
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    result = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E3561-13: attribute " + attribute.Quote() + " required." );
                }
            }
            else
            {
                // The comparison ignores case but does not trim: "TRUE" and "1" give true, while "
                // true" or "yes" throw.
                switch ( value.ToLower() )
                {
                    case "true":
                    case "1":
                        result = true;
                        break;
                    case "false":
                    case "0":
                        result = false;
                        break;
                    default:
                        throw new XmlAttributeException( "E3757-04: attribute " + attribute.Quote() + " boolean value required." );
                }
            }
            return result;
        }

        public static byte[] ReadAttributeBinary32( this XmlElement element, string attribute, bool optional = false, byte [] defaultvalue = null )
        {
            var value = element.GetAttribute( attribute );
            byte[] result;
            // When the value is absent and optional is true, the defaultvalue array itself is
            // returned, not a copy.
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == true )
                {
                    result = defaultvalue;
                }
                else
                {
                    throw new XmlAttributeException( "E3563-04: attribute " + attribute.Quote() + " required." );
                }
            }
            else if ( !Base32Encoding.TryGetBytes( value, out result ) )
            {
                throw new XmlAttributeException( "E3563-03: attribute " + attribute.Quote() + " base32 value required." );
            }
            return result;
        }

        public static DateTime ReadAttributeDateTime( this XmlElement element, string attribute, bool optional = false, DateTime defaultvalue = default( DateTime ) )
        {
            DateTime result = defaultvalue;
            var value = element.GetAttribute( attribute );

            // Only null or empty counts as absent here, so a whitespace-only value reaches the
            // parser and throws as malformed even when optional.
            if ( !string.IsNullOrEmpty( value ) )
            {
                DateTime p;
                // Requires the round-trip "O" format that WriteAttributeDateTime emits;
                // AdjustToUniversal returns the parsed time in UTC.
                if ( DateTime.TryParseExact( value, "O", CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out p ) == false )
                    throw new ArgumentException( "E4447-10: datetime attribute value malformed." );
                result = p;
            }
            else if ( optional == false )
                throw new ArgumentException( "E4447-10: attribute " + attribute.Quote() + " required." );

            return result;
        }

        public static void WriteAttributeString( this XmlElement element, string attribute, string value, bool optional = false )
        {
            // A blank value writes nothing when optional, leaving any attribute already on the
            // element in place.
            if ( string.IsNullOrWhiteSpace( value ) == true )
            {
                if ( optional == false )
                    throw new ArgumentException( "E4604-14: attribute " + attribute.Quote() + " is mandatory." );
            }
            else
            {
                element.SetAttribute( attribute, value );
            }
        }

        public static void WriteAttributeDateTime( this XmlElement element, string attribute, DateTime value )
        {
            // ToUniversalTime treats a DateTime of unspecified kind as local time before
            // converting.
            value = value.ToUniversalTime();

            element.SetAttribute( attribute, value.ToString( "O", CultureInfo.InvariantCulture ) );
        }


        public static void WriteAttributeInt32( this XmlElement element, string attribute, Int32 ivalue )
        {
            element.SetAttribute( attribute, ivalue.ToString() );
        }

        public static void WriteAttributeInt64( this XmlElement element, string attribute, Int64 lvalue )
        {
            element.SetAttribute( attribute, lvalue.ToString() );
        }

        public static void WriteAttributeBoolean( this XmlElement element, string attribute, Boolean bvalue, Boolean? defval = null )
        {
            // Writes only when the value differs from defval; with defval null it always writes.
            // For example, defval false and bvalue false write nothing, which ReadAttributeBoolean
            // with optional true and default false reads back as false.
            if ( defval != bvalue )
            {
                element.SetAttribute( attribute, bvalue == true ? "true" : "false" );
            }
        }

        public static void LoadBinary( this XmlDocument dom, byte[] argument )
        {
            // The bytes are decoded as UTF-8, or as a byte-order mark indicates, before the
            // document parser sees them.
            using ( var ms = new MemoryStream( argument ) )
            using ( var sr = new StreamReader( ms, Encoding.UTF8 ) )
            {
                dom.Load( sr );
            }
        }
    }
}
