/*
 * Implements the shell command "publication-status" (alias "ps"), which reports on publications by
 * path and by identifier. Parse sorts each token into either the identifier set or the path list.
 * ExecuteAsync first prints the publications listed in each path's cached manifest, and then looks
 * up each identifier through the publication manager service. The two lists are filled by Parse,
 * so Parse runs before ExecuteAsync for anything to be reported.
 */
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Attributes;
using Common;
using Common.Collections;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DORLERIA.Shell.Model {
    [CommandName(new[] { "publication-status", "ps" })]
    internal class PublicationStatusInstruction : InstructionModelAsync {
        // ------------------------------------------------------------------------
        public List<PathSpecModel> PathList {
            get;
        }

        // ----------------------------------------------
        public OrderedSet<string> PublicationIdentifiers {
            get;
        }

        // ------------------------------------------------------------------------
        public PublicationStatusInstruction() {
            PathList = new List<PathSpecModel>();
            PublicationIdentifiers = new OrderedSet<string>();
        }

        // ------------------------------------------------------------------------
        public static PublicationStatusInstruction Parse(IEnumerable<string> tokens) {
            int state = 1;

            PublicationStatusInstruction tr = new PublicationStatusInstruction();

            foreach (string ea in tokens) {
                if (1 == state) {
                    // Any token beginning with "-" aborts parsing with an exception, so "-v" fails
                    // even when every other token is valid.
                    if (ea.StartsWith("-")) {
                        throw new ArgumentException("E4520-09: option " + ea.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not supported.");
                    }

                    // Tokens that pass the identifier check go to the ordered set, where a
                    // repeated identifier is kept once in first-seen order. Every other token is
                    // taken as a path.
                    if (PublicationOperations.IsValidPublicationIdentifier(ea)) {
                        tr.PublicationIdentifiers.Add(ea);
                    } else {
                        tr.PathList.Add(new PathSpecModel(ea, false));
                    }
                }
            }

            return tr;
        }

        // ------------------------------------------------------------------------
        public override async Task ExecuteAsync(IInstructionContext ic) {
            foreach (var ps in PathList) {
                var cs = await ic.Collections.ManifestCache.GetEntry(ps.Segments);

                // The warning appears only when the manifest itself is missing. A manifest whose
                // Publications is null prints nothing, and an empty one prints the "no
                // publications" message.
                if (cs.Manifest is { } o) {
                    if (o.Publications is { } p) {
                        if (p.Any()) {
                            ic.PrintPublicationResults(p);
                        } else {
                            ic.Print("M4523-10: no publications.");
                        }
                    }
                } else {
                    ic.Print("W4523-11: manifest unavailable.");
                }
            }

            // Skips resolving the publication manager service entirely when no identifiers were
            // given.
            if (PublicationIdentifiers.Any()) {
                await SearchPublicationManager(ic);
            }
        }

        // ------------------------------------------------------------------------
        private async Task SearchPublicationManager(IInstructionContext ic) {
            ic.Collections.GetService(out IPublicationManager pubman);

            foreach (var pubid in PublicationIdentifiers) {
                PublicationStatusRecord? o = await pubman.Search(pubid);

                // A null search result is reported as not found, and the loop continues with the
                // remaining identifiers.
                if (o == null) {
                    ic.Print("W5105-02: publication " + pubid.Quote(QuoteFormat.SingleQuoteEscapeDuplicate) + " was not found.");
                } else {
                    ic.PrintPublicationRecord(o);
                }
            }
        }
    }
}
