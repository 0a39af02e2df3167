/*
 * Builds a BERNode tree from the events of a streaming TLV parser, which defaults to X690Parser. A
 * stack holds the constructed elements that are still open. ENTER creates a constructed node,
 * attaches it to the current parent and pushes it; VALUE creates a primitive node under the
 * current parent; LEAVE pops. The root is the node completed with no open parent, and any failure
 * inside the loop is rethrown as a BERException.
 */
using System;
using System.Collections.Generic;

namespace Serialization.BER
{
    public class BERNodeFactory
    {
        public BERNode Parse(byte[] buffer, TLVParserBase parser = null)
        {
            parser = parser ?? new X690Parser();

            BERNode result = null;
            BERNode top;
            // Constructed nodes entered and not yet left; the top of the stack is the parent of
            // the next node.
            Stack<BERNode> ancestry = new Stack<BERNode>();

            parser.Input = buffer;

            try
            {
                while (parser.Read())
                {
                    switch (parser.Event)
                    {
                        case TLVParseEvent.ENTER:
                            {
                                top = new BERNode(parser.Tag);

                                if (ancestry.Count > 0)
                                {
                                    ancestry.Peek().Nodes.Add(top);
                                }

                                ancestry.Push(top);
                                break;
                            }

                        case TLVParseEvent.VALUE:
                            {
                                top = new BERNode(parser.Tag, parser.Value);

                                if (ancestry.Count > 0)
                                {
                                    var n = ancestry.Peek().Nodes;

                                    n.Add(top);
                                }
                                else // for a single node
                                {
                                    // A primitive with no open parent is itself the document, as
                                    // when the input is a single primitive element.
                                    result = top;
                                }

                                break;
                            }

                        case TLVParseEvent.LEAVE:
                            {
                                // Popping the last open node means the outermost element is
                                // complete, so it becomes the result; with several top-level
                                // elements, the last one to complete wins.
                                if (ancestry.Count > 1)
                                {
                                    ancestry.Pop();
                                }
                                else
                                {
                                    result = ancestry.Pop();
                                }

                                break;
                            }

                        default:
                            {
                                break;
                            }
                    }
                }
            }
            catch (Exception e)
            {
                // Every exception from the parser or from tree building, BERException included, is
                // wrapped with the original kept as the inner exception.
                throw new BERException("E5084-12: BER/TLV parsing failed.", e);
            }

            if (result == null)
            {
                // Reached when no element completed, so callers never receive null.
                throw new BERException("E5084-13: BER/TLV parsing failed.");
            }

            return result;
        }
    }
}
