/*
 * Recalls the publications of a manifest. Parse takes exactly one path. ExecuteAsync resolves the
 * actor, loads the manifest entry cached for that path, queries the publications it identifies and
 * recalls them. The actor, the path, the manifest and its publication identifier are checked
 * before any publisher call, and the count of recalled records is printed at the end.
 */
using DORLERIA.Publications.Data;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;

using DORLERIA;
using Common;

using Security.Context;

using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model
{
    [CommandName("recall")]
    public class PublicationRecallInstruction : InstructionModelAsync
    {

        public static PublicationRecallInstruction Parse(IEnumerable<string> tokens)
        {
            var argument = 1;
            var model = new PublicationRecallInstruction();

            foreach (var token in tokens)
            {
                switch (argument)
                {
                    case 1:
                        // The inner switch has only a default branch, so every option is rejected.
                        if (token.StartsWith("-"))
                        {
                            switch (token)
                            {
                                default:
                                    throw new ArgumentException($"E4520-09: option {token.Quote()} was not supported.");
                            }
                        }
                        else
                        {
                            // A second plain token is an error; it does not replace the first
                            // path.
                            if (null == model.Path)
                            {
                                model.Path = new PathSpecModel(token, false);
                            }
                            else 
                            {
                                throw new ArgumentException($"E5107-20: only one path argument.");
                            }
                        }
                        break;
                }
            }

            return model;
        }

        public PathSpecModel Path
        {
            get;
            set;
        }

        /// <summary>
        /// Not set by Parse; callers assign it to choose the actor passed to GetSecurity.
        /// </summary>
        public string UserName
        {
            get;
            set;
        }

        public override async Task ExecuteAsync(IInstructionContext ic)
        {
            var actor = ic.GetSecurity(this.UserName);

            this.Check(null != actor, "E5107-21: actor required.");
            this.Check(null != Path, "E5107-22: path argument required.");

            // The manifest entry is looked up by the path segments; the path string is not used
            // here.
            var manifestentry = await ic.Collections.ManifestCache.GetEntry(Path.Segments);
            var manifest = manifestentry.Manifest;

            this.Check(null != manifest, "E5107-15: manifest unavailable.");
            this.Check(null != manifest.PublicationIdentifier, "E5107-16: no publication-identifier.");

            // Query and Recall run in sequence: the list found for the manifest is the input to
            // Recall.
            var publicationlist = await DORLERIAPublisher.Query(new ManifestPublicationSource(manifest, actor));
            var recalledlist = await DORLERIAPublisher.Recall(publicationlist, actor);

            if (this.Verbose)
            {
                // Both the queried list and the recalled list are written to a single debug log
                // entry.
                Log.CreateDebug().WithHeader("M5107-18: publication recall instruction:").WithFormattedData(publicationlist).WithFormattedData(recalledlist).Submit();
            }

            // When Results is null, the count concatenates as empty text, leaving a blank where
            // the number would be.
            ic.Print("U5107-19: publication recalled "+recalledlist.Results?.Count+" record(s).", LogSeverity.unspecified);
        }

    }
}
