using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Schema;
using System.IO;
using System.Xml.XPath;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using Common;
using Common.Xml;
using Security.Context;
using DRATAVEL.Data;
using DRATAVEL.Exceptions;
using DRATAVEL.Replication;

namespace DRATAVEL.Converters
{
   /// <summary>
   /// Encoder for the CUBE client access-control (ACL) format.
   /// </summary>
   class AccessControlFormatter
   {
      /// <summary>
      /// Given a collection of access-control results, probably from ACL parsing,
      /// returns a byte form of the same content.
      /// </summary>
      /// <param name="result"></param>
      /// <returns></returns>
      public static byte[] Encode(IEnumerable<AccessControlResult> result)
      {
         // For each item the output holds one result element under the AccessControl root,
         // carrying name and permission attributes. result and its items must not be null.
         XmlDocument doc = new XmlDocument();
         doc.PreserveWhitespace = true;

         var root = doc.CreateElement("AccessControl");
         doc.AppendChild(root);
          
         // Construct the appropriate response for the ACL request
         foreach (var item in result)
         {
            var ec = doc.CreateElement("result");
            // A null name omits the attribute instead of writing an empty one.
            if (item.UserName != null)
            {
               ec.SetAttribute("name", item.UserName);
            }
            // PermissionLevel.None is encoded by leaving the attribute out, so a reader sees no
            // attribute rather than the text "None".
            if (item.Permission != Data.PermissionLevel.None)
            {
               ec.SetAttribute("permission", item.Permission.ToString());
            }
            root.AppendChild(ec);
         }

         // Transform the document to XML
         using (var stm = new MemoryStream())
         {
            // Indent adds whitespace between elements, and no XML declaration is written.
            using (var wtr = XmlWriter.Create(stm, new XmlWriterSettings { Indent = true, OmitXmlDeclaration = true }))
            {
               doc.WriteTo(wtr);
            }

            // ToArray runs only after the writer is disposed. The writer buffers its output, so
            // reading the stream before it closes could miss the tail of the document.
            return stm.ToArray();
         }
      }
   }

   /// <summary>
   /// Parser supporting the CUBE client ACL format.
   /// </summary>
   class AccessControlParser
   {
      /// <summary>
      /// Records are parsed once, on the first read of Records. Sources added after that are never
      /// seen.
      /// </summary>
      readonly Lazy<AccessControlRecord[]> _records;
      readonly List<object> _sources; // byte[] or XmlDocument

      public AccessControlParser()
      {
         _sources = new List<object>();
         // Lazy uses its default thread-safe mode, so a parse failure is cached and every later
         // read of Records rethrows the same exception.
         _records = new Lazy<AccessControlRecord[]>(
            () => ValidateRecords().ToArray()
         );
      }

      public AccessControlRecord[] Records { get { return _records.Value; } }

      /// <summary>
      /// Any object is accepted here. A type other than byte[] or XmlDocument fails only when
      /// Records is first read.
      /// </summary>
      public AccessControlParser WithSource(/* XmlDocument, Byte[] */ object source)
      {
         this._sources.Add(source);
         return this;
      }

      private IEnumerable<DRATAVEL.Data.AccessControlRecord> ValidateRecords()
      {
         var records = new List<DRATAVEL.Data.AccessControlRecord>();
         try
         {
            foreach (var cand in _sources)
            {
               // The source could be any of multiple different types, such 
               // as a byte array
               var source = cand;
               // LoadXmlContent always returns an XmlDocument, so this loop runs at most once per
               // source.
               while (source is byte[])
               {
                  source = LoadXmlContent((byte[])source);
               }

               // We need an XML document in order to do any further processing
               var xdom = source as XmlDocument;
               if (xdom != null)
               {
                  // AddRange drives the lazy iterator here, inside the try, so errors raised while
                  // reading elements are wrapped the same way as load errors.
                  records.AddRange(LoadXmlDocument(xdom));
               }
               else throw new NotSupportedException(
                  $"E4937-08: access control source [{cand}] was not supported.");
            }
         }
         catch (Exception ex)
         {
            // Every failure surfaces as this one ArgumentException with the cause as
            // InnerException. That covers unsupported sources, XML load errors, unknown element
            // names and unknown enum words. Records from sources already read are discarded.
            throw new ArgumentException("E4937-12: CUBE permission access-control parsing error.",  ex);
         }

         return records;
      }

      private XmlDocument LoadXmlContent(byte[] content)
      {
         XmlDocument xdom;
         try
         {
            // Load from the supplied memory stream so we have control over the
            // XML features that are used
            using (var stream = new MemoryStream(content))
            {
               xdom = new XmlDocument();
               // With no resolver, no external DTD or entity is fetched while loading.
               // PreserveWhitespace keeps element text as written.
               xdom.XmlResolver = null;
               xdom.PreserveWhitespace = true;
               xdom.Load(stream);
            }
         }
         catch (Exception ex)
         {
            throw new CubeServerException(
               "E4938-05: CUBE access-control parsing error: " + ex.Message, 
               ex);
         }
         return xdom;
      }

      private IEnumerable<Data.AccessControlRecord> LoadXmlDocument(XmlDocument dom)
      {
         // Only element children of the root are read, and the root's own name is not checked.
         foreach (var entry in dom.DocumentElement.ChildNodes.OfType<XmlElement>())
         {
            // Shared by "grant", "revoke", and "inquire"
            var username = entry.ReadAttributeString("name", false, null);

            // normalize level and access-control parser strings
            var axctext = entry.GetAttribute("access") + " " + entry.InnerText; 
            var quota = entry.ReadAttributeLong("quota", true, 0);
            bool isrevoke;
            bool hasrecords;

            // The privilege words come from the access attribute and the inner text joined
            // together, so they may be given in either place. Both lists are parsed before the
            // element name is checked, so an unknown word fails the parse for inquire too.
            var privileges = ParseEnumValueList<Data.AccessPrivilege>(axctext);
            var permissions = ParseEnumValueList<Data.PermissionLevel>(entry.GetAttribute("permissions"));
            
            // Separate up the content elements into access privileges and permissions...
            // Yield the results into the private list
            switch (entry.LocalName.ToLower())
            {
               case "grant":
                  isrevoke = false;
                  hasrecords = true;
                  break;
               case "revoke":
                  isrevoke = true;
                  hasrecords = true;
                  break;
               // An inquire yields one query record carrying only the name. Its privilege words
               // are parsed but not emitted.
               case "inquire":
                  hasrecords = false;
                  isrevoke = false;
                  yield return new Data.AccessControlRecord
                  {
                     IsQuery = true,
                     UserName = username,
                  };
                  break;
               // Element names compare case-insensitively, and any other name aborts the parse.
               default:
                  throw new System.ArgumentException($"E4937-10: access-control element {entry.LocalName.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
            }

            if (hasrecords)
            {
               // Each token yields its own record, duplicates included, e.g. access="read read"
               // yields two identical Read records.
               foreach (var item in privileges)
               {
                  yield return new Data.AccessControlRecord
                  {
                     IsRevoke = isrevoke,
                     UserName = username,
                     InitialQuota = quota,
                     Privilege = item
                  };
               }
               foreach (var item in permissions)
               {
                  yield return new Data.AccessControlRecord
                  {
                     IsRevoke = isrevoke,
                     UserName = username,
                     InitialQuota = quota,
                     Permission = item
                  };
               }
            }
         }
      }

      /// <summary>
      /// Parses a text-element into a list of privilege
      /// values.
      /// </summary>
      /// <param name="pvlist"></param>
      /// <returns></returns>
      Data.AccessPrivilege[] ParsePrivileges(string pvlist)
      {
         return Regex.Matches(pvlist, @"\w+")
                     .Cast<Match>()
                     .Select(m => (Data.AccessPrivilege)Enum.Parse(
                        typeof(Data.AccessPrivilege), m.Value, true))
                        .ToArray();
      }

      /// <summary>
      /// Parses a string into an enumeration value. The string code
      /// is required to be the same as the enumerator, but the comparison
      /// is not case-sensitive.
      /// </summary>
      /// <typeparam name="T">The type as which the selector should be parsed.</typeparam>
      /// <param name="argument">The selector string..</param>
      /// <returns>The same value, parsed as an instance of the specified enumeration type.</returns>
      private T[] ParseEnumValueList<T>(string argument)
      {
         // A null argument is treated as empty and yields an empty array. Words are matched
         // case-insensitively against the enum names, and Enum.Parse throws ArgumentException for
         // a word that matches none.
         return
            Regex.Matches(argument ?? "", @"\w+")
            .Cast<Match>()
               .Select(m => (T)Enum.Parse(
               typeof(T), m.Value, true))
               .ToArray();

      }

   }
}
