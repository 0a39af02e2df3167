using System.Collections.Specialized;
using System.Xml;

namespace DRATAVEL.Configuration
{
    /// <summary>
    /// A configuration file in the application configuration format: the settings are the
    /// &lt;add key="..." value="..."/&gt; entries of &lt;configuration&gt;&lt;appSettings&gt;.
    /// </summary>
    public class ConfigurationDocument
    {
        public NameValueCollection AppSettings { get; } = new NameValueCollection();

        /// <summary>
        /// Adds the settings of the file; a later entry of the same key replaces an earlier one.
        /// </summary>
        public void Load(string filename)
        {
            var document = new XmlDocument();
            document.Load(filename);

            foreach (XmlElement entry in document.SelectNodes("/configuration/appSettings/add"))
            {
                AppSettings[entry.GetAttribute("key")] = entry.HasAttribute("value") ? entry.GetAttribute("value") : null;
            }
        }

        /// <summary>
        /// Writes every setting that has a value.
        /// </summary>
        public void Save(string filename)
        {
            var document = new XmlDocument();
            var root = document.AppendChild(document.CreateElement("configuration"));
            var settings = root.AppendChild(document.CreateElement("appSettings"));

            foreach (string key in AppSettings.AllKeys)
            {
                if (AppSettings[key] is string value)
                {
                    var entry = document.CreateElement("add");
                    entry.SetAttribute("key", key);
                    entry.SetAttribute("value", value);
                    settings.AppendChild(entry);
                }
            }

            using (var writer = XmlWriter.Create(filename, new XmlWriterSettings { Indent = true }))
            {
                document.Save(writer);
            }
        }
    }
}
