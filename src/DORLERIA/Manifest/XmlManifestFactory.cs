using Common;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Schema;

#nullable enable

namespace DORLERIA.Manifest
{
  /// <summary>
  ///   Makes manifest documents: read from XML, created empty for a manifest kind, or cloned from
  ///   another manifest. All share the manifest schema (manifest.xsd, embedded next to this file).</summary>

  public static class XmlManifestFactory
  {
    private static readonly Lazy<XmlSchemaSet> _schemas = new Lazy<XmlSchemaSet>(LoadSchemas);

    private static XmlSchemaSet LoadSchemas()
    {
      var schemas = new XmlSchemaSet();

      using (var stream = typeof(XmlManifestFactory).Assembly.GetResourceStream("manifest.xsd"))
      using (var reader = XmlReader.Create(stream))
      {
        schemas.Add(XmlManifestDocument.ManifestNamespaceURI, reader);
      }
      schemas.Compile();
      return schemas;
    }

    public static IPublicationManifestTemplate Read(Stream stream)
    {
      var document = new XmlManifestDocument(_schemas.Value);

      document.Load(stream);
      return document;
    }

    public static IPublicationManifestTemplate Read(XmlReader reader)
    {
      var document = new XmlManifestDocument(_schemas.Value);

      document.Load(reader);
      return document;
    }

    /// <summary>
    ///   An empty manifest whose root element names the template.</summary>

    public static IPublicationManifestTemplate Create(string template)
    {
      var document = new XmlManifestDocument(_schemas.Value);

      document.AppendChild(document.CreateElement(template, XmlManifestDocument.ManifestNamespaceURI));
      return document;
    }

    public static IPublicationManifestTemplate Create(ManifestKind kind) => Create(kind.ToString());

    /// <summary>
    ///   A copy of the manifest; with a filter, only the top-level elements whose names it accepts
    ///   are copied.</summary>

    public static IPublicationManifestTemplate Clone(IPublicationManifest source, Func<string, bool>? filter = null)
    {
      XmlManifestDocument document;

      using (var stream = new MemoryStream())
      {
        source.Save(stream);
        stream.Position = 0;
        document = (XmlManifestDocument)Read(stream);
      }

      if (filter != null)
      {
        foreach (var element in document.DocumentElement!.ChildNodes.OfType<XmlElement>().Where(e => !filter(e.LocalName)).ToList())
        {
          document.DocumentElement.RemoveChild(element);
        }
      }
      return document;
    }
  }
}
