/*
 * Produces the shell commands that install an application by looking up its publication manifest
 * by identifier. The candidate names are the debug manifest, when debug is enabled, and then the
 * normal one. Each name is tried first as a file in the settings directory and, only if no file
 * could be read, as an embedded resource of this assembly. The first manifest read successfully
 * wins, and every failed attempt is kept so that a lookup with no result throws them together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace DORLERIA.Shell
{
    using Common;
    using DORLERIA.Configuration;
    using DORLERIA.Diagnostics;
    using DORLERIA.Drivers.WinFSP;
    using DORLERIA.Manifest;

    internal class DORLERIAApplicationSetup
    {
        public bool IsDebugEnabled { get; set; }

        public DORLERIAApplicationSetup(bool appdebug = false)
        {
            IsDebugEnabled = appdebug;
        }

        public IEnumerable<string> GetInstallCommands(string application)
        {
            var instructions = new List<string>();

            var manifest = LoadApplicationManifest(application);

            // The command mounts the manifest's collection URI; for an application named editor it
            // ends with application/editor.
            instructions.Add("mount " + manifest.CollectionURI + " -a -w- -f application/" + application);

            return instructions;
        }

        private IPublicationManifestTemplate LoadApplicationManifest(string application)
        {
            IPublicationManifestTemplate result;

            // Only names that pass identifier validation are supported, and any other value
            // throws.
            if (Common.NameValidation.ValidateIdentifier(application))
                result = LoadApplicationManifestByID(application);
            else
                throw new NotImplementedException("R4809-03: TODO: read application manifest from " + application + ".");

            return result;
        }

        private IPublicationManifestTemplate LoadApplicationManifestByID(string application)
        {
            Stream strmexternal = null;
            var namelist = new List<string>();
            var errorlist = new List<Exception>();
            IPublicationManifestTemplate template = null;
            string path = null;

            // List order sets the priority: with debug enabled and application editor,
            // application-editor-debug.xml is tried before application-editor.xml.
            if (IsDebugEnabled) namelist.Add("application-" + application + "-debug.xml");
            namelist.Add("application-" + application + ".xml");

            foreach (var name in namelist)
            {
                path = Path.Combine(DORLERIAConfiguration.SettingsDirectory, name);

                if (File.Exists(path))
                {
                    try
                    {
                        // The using declaration closes the file when the try block is left, and
                        // break stops at the first readable manifest.
                        using var stream = File.OpenRead(path);
                        strmexternal = stream;
                        template = XmlManifestFactory.Read(strmexternal);
                        break;
                    }
                    catch (Exception e)
                    {
                        // A file that exists but cannot be read is recorded and the next name is
                        // tried. A missing file is skipped without a record.
                        e = new ApplicationException("E4809-06: application manifest reading error " + StringExtensions.Quote(path, QuoteFormat.SingleQuoteEscapeDuplicate) + ", ignored.", e);
                        errorlist.Add(e);
                    }
                }
            }

            if (template == null)
            {
                foreach (var name in namelist)
                {
                    // Path now holds the resource name, so the debug log reports where the
                    // manifest came from.
                    path = name;

                    try
                    {
                        using var strminternal = GetType().Assembly.GetResourceStream(name);
                        template = XmlManifestFactory.Read(strminternal);
                        break;
                    }
                    catch (Exception e)
                    {
                        e = new ApplicationException("E4809-06: application manifest resourceacquisition error " + StringExtensions.Quote(path, QuoteFormat.SingleQuoteEscapeDuplicate) + ", ignored.", e);
                        errorlist.Add(e);
                    }
                }
            }

            if (template != null)
            {
                // Path names the successful source, because both loops stop right after a
                // successful read.
                Common.Log.CreateDebug().WithHeader("M4809-07: DORLERIA application " + application.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " manifest found in " + path.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + ":").WithData(template.ToDebugString()).Submit();
            }
            else
                throw new AggregateException("E4809-09: DORLERIA application " + application.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " not found.", errorlist);

            return template;
        }
    }
}
