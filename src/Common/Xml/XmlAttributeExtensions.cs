/*
 * Extension methods that write and read typed XML attributes through XmlWriter and XmlReader.
 * Binary values travel as Base64 or Base32 text, and dates go through DateTimeEncoding. The
 * readers treat a missing or blank attribute as absent, then either return a default or throw,
 * depending on the optional flag.
 */
using System;
using System.Xml;
using System.Globalization;

namespace Common.Xml
{
    public static class XmlAttributeExtensions
    {
        public static void WriteAttributeBinary( this XmlWriter writer, string name, byte [] arg, bool optional = false )
        {
            // A null array writes nothing, but an empty array writes an empty attribute, which
            // GetAttributeBinary later treats as missing.
            if ( arg != null )
            {
                writer.WriteAttributeString( name, Convert.ToBase64String( arg ) );
            }
            else
            {
                if ( optional == false )
                    throw new ArgumentNullException( "non-optional argument was null." );
            }
        }

        public static void WriteAttributeBinary32( this XmlWriter writer, string name, byte[] argument, bool optional = false )
        {
            if ( argument != null )
            {
                // Base32 counterpart of WriteAttributeBinary, read back by GetAttributeBinary32.
                writer.WriteAttributeString( name, Base32Encoding.GetString( argument ) );
            }
            else if ( optional == false )
                throw new ArgumentException( $"E2842-03: XML non-optional attribute " + name.Quote() + " was null." );
        }

        public static void WriteAttributeDateTime( this XmlWriter writer, string name, DateTime t )
        {
            // Pairs with ReadAttributeDateTime, which decodes through
            // DateTimeEncoding.DecodeDetect.
            writer.WriteAttributeString( name, DateTimeEncoding.EncodeBase36( t ) );
        }

        public static void WriteAttribute( this XmlWriter writer, string name, int arg )
        {
            writer.WriteAttributeString( name, arg.ToString() );
        }

        public static void WriteAttribute( this XmlWriter writer, string name, long arg )
        {
            writer.WriteAttributeString( name, arg.ToString() );
        }

        public static void WriteOptionalAttribute( this XmlWriter writer, string name, string value )
        {
            // Only null suppresses the attribute; an empty string still writes an empty attribute.
            if ( value != null )
            {
                writer.WriteAttributeString( name, value );
            }
        }

        public static byte[] GetAttributeBinary( this XmlReader reader, string name, bool optional = false )
        {
            var s = reader.GetAttribute( name );
            // Empty and missing both count as absent. With optional true, a value of "" returns
            // null rather than an empty array; with optional false, both throw.
            if ( string.IsNullOrEmpty( s ) == false )
            {
                return Convert.FromBase64String( s );
            }
            else
            {
                if ( optional == false )
                    throw new ArgumentNullException( "missing '" + name + "' attribute." );
            }

            return null;
        }

        public static byte[] GetAttributeBinary32( this XmlReader reader, string name, bool optional = false )
        {
            var arg = reader.GetAttribute( name );
            if ( string.IsNullOrEmpty( arg ) == false )
            {
                return Base32Encoding.GetBytes( arg );
            }
            else
            {
                if ( optional == false )
                    throw new ArgumentNullException( "missing " + name.Quote() + " attribute." );
            }

            return null;
        }

        public static String GetOptionalAttribute( this XmlReader reader, String name )
        {
            var arg = reader.GetAttribute( name );
            // Whitespace-only values count as absent, so " " gives null.
            if ( string.IsNullOrWhiteSpace( arg ) == false )
                return arg;
            return null;
        }

        public static DateTime ReadAttributeDateTime( this XmlReader reader, string name )
        {
            var t = DateTimeEncoding.DecodeDetect( reader.GetAttribute( name ) );
            // A DecodeDetect result without a value becomes an ArgumentException; this reader has
            // no optional form.
            if ( t.HasValue == false )
                throw new ArgumentException( $"E2323-02: XML element missing attribute " + name.Quote() + "." );
            return t.Value;
        }

        public static Decimal ReadAttributeDecimal( this XmlReader reader, String name )
        {
            decimal d;

            // A missing attribute fails TryParse, so absence and bad format give the same error.
            // Parsing uses the invariant culture.
            if ( Decimal.TryParse( reader.GetAttribute( name ), NumberStyles.Number, CultureInfo.InvariantCulture, out d ) == false )
                throw new ArgumentException( $"E2416-10: XML attribute " + name.Quote() + " decimal value required." );
            return d;
        }


        public static Int32 ReadAttributeInt32( this XmlReader reader, String name, bool optional = false, Int32 defaultvalue = 0 )
        {
            Int32 i32;

            var arg = reader.GetAttribute( name );
            // Blank values become null, so missing and whitespace-only attributes share one path.
            // For example, " " with optional true and defaultvalue 7 returns 7, while "12x" throws
            // E2374-08.
            arg = string.IsNullOrWhiteSpace( arg ) ? null : arg;

            if ( arg == null )
            {
                if ( optional == true )
                    i32 = defaultvalue;
                else
                    throw new ArgumentException( $"E2374-07: XML attribute " + name.Quote() + " required." );
            }
            else if ( Int32.TryParse( arg, out i32 ) == false )
                throw new ArgumentException( $"E2374-08: XML attribute " + name.Quote() + " integer value required." );

            return i32;
        }

        public static Double ReadAttributeDouble( this XmlReader reader, String name, bool optional = false, Double defaultvalue = 0 )
        {
            Double f64;

            // Parsing uses the invariant culture and accepts exponents and thousands separators,
            // so "1,234.5" gives 1234.5 and "1e3" gives 1000.
            var arg = reader.GetAttribute( name );
            arg = string.IsNullOrWhiteSpace( arg ) ? null : arg;

            if ( arg == null )
            {
                if ( optional == true )
                    f64 = defaultvalue;
                else
                    throw new ArgumentException( $"E2374-16: XML attribute " + name.Quote() + " required." );
            }
            else if ( Double.TryParse( arg, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out f64 ) == false )
                throw new ArgumentException( $"E2374-17: XML attribute " + name.Quote() + " double value required." );

            return f64;
        }

        public static string ReadSimpleElementContent( this XmlReader reader, string localname, string nsuri )
        {
            // MoveToContent skips whitespace, comments and processing instructions to the next
            // content node. ReadElementContentAsString then requires that element to match
            // localname and nsuri, returns its text and leaves the reader after the end tag.
            reader.MoveToContent();
            return reader.ReadElementContentAsString( localname, nsuri );
        }
    }
}
