/*
 * Walks a BERNode tree as a forward-only stream of tags, in the manner of a pull reader. A stack
 * of enumerators tracks the position. Read moves to the next sibling and pushes an enumerator when
 * it lands on a constructed node, so the next Read enters that node's children; when a level runs
 * out it returns Tag.EndTag. Typed Read helpers check the expected tag and decode the current
 * node. Input can be one root node, bytes or a stream to parse, or a fragment of sibling nodes.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace Serialization.BER
{
    public class BERReader
    {
        /// <summary>
        /// One level of the walk; the first constructor serves the top-level list and the second a
        /// constructed node's children.
        /// </summary>
        private class StackEntry
        {
            public IEnumerator<BERNode> Enumerator;

            public StackEntry(IEnumerable<BERNode> nodes)
            {
                Enumerator = nodes.GetEnumerator();
            }

            public StackEntry(BERNode node)
            {
                Enumerator = node.Nodes.GetEnumerator();
            }
        }

        private Stack<StackEntry> _stack = new Stack<StackEntry>();

        private StackEntry Top
        {
            get
            {
                return _stack.Peek();
            }
        }

        public bool EndOfDocument { get; private set; }

        public bool UseObjectTags { get; set; }

        private BERNode _currentnode;

        /// <summary>
        /// Decides when EndOfDocument is set: a fragment ends once its top-level list runs out, a
        /// document once the root element's children run out.
        /// </summary>
        private bool _isfragment;

        public BERNode DocumentNode { get; private set; }

        public BERNode Node
        {
            get
            {
                return _currentnode;
            }
        }

        // construction

        public BERReader(BERNode node)
        {
            this.DocumentNode = node;
            _isfragment = false;
            // The root is wrapped in a one-element list so the first Read returns the root's own
            // tag.
            _stack.Push(new StackEntry(new BERNode[] { node }.ToList()));
        }

        public BERReader(IEnumerable<BERNode> nodes)
        {
            _isfragment = true;
            _stack.Push(new StackEntry(nodes));
        }

        public BERReader(byte[] data)
        {
            this.ConstructLoad(data);
        }

        public BERReader(Stream stream)
        {
            // The whole stream is copied into memory, because parsing needs the complete byte
            // array.
            var ms = new MemoryStream();
            stream.CopyTo(ms);
            this.ConstructLoad(ms.ToArray());
        }

        private void ConstructLoad(byte[] data)
        {
            _isfragment = false;
            var document = this.DocumentNode = BERNode.Parse(data);
            _stack.Push(new StackEntry(new BERNode[] { document }.ToList()));
        }

        public Tag Read()
        {
            if (this.EndOfDocument)
            {
                throw new BERException("read past end of document.");
            }

            // Trace for a document whose root SEQUENCE holds one INTEGER. Read returns SEQUENCE
            // and pushes its children (two entries), and the next Read returns INTEGER. The Read
            // after that finds the children exhausted with two entries, returns EndTag and sets
            // EndOfDocument, so any further Read throws. In fragment mode the top-level list must
            // also run out, which takes one more Read and one more EndTag.
            if (!this.Top.Enumerator.MoveNext())
            {
                // Node is null while the reader is positioned on an end tag.
                _currentnode = null;

                if (_stack.Count <= (_isfragment ? 1 : 2))
                {
                    this.EndOfDocument = true;
                }

                _stack.Pop();
                return Tag.EndTag;
            }

            else
            {
                var node = _currentnode = this.Top.Enumerator.Current;

                // Children are entered on the next Read, so a constructed element is later
                // followed by its matching EndTag unless Skip is called.
                if (node.Tag.IsConstructed)
                {
                    _stack.Push(new StackEntry(node));
                }

                return node.Tag;
            }
        }

        public BERNode Read(Tag tag)
        {
            Tag t = this.Read();

            // Uses the Tag inequality operator; on a mismatch the reader has still moved past the
            // unexpected element.
            if (tag != t)
            {
                throw new BERException($"E2360-07: expected tag {tag}, found {t}");
            }

            return this.Node;
        }

        public void Skip()
        {
            // Intended right after Read returned a constructed tag: it drops that element's
            // pending children, so the next Read moves to its next sibling and no EndTag is
            // returned for it. Called after a primitive, it drops the parent's level instead.
            _stack.Pop();
        }

        public void ReadEndElement()
        {
            // Succeeds only when the current level has no children left; otherwise the next
            // sibling's tag raises the mismatch error.
            this.Read(Tag.EndTag);
        }

        public void ReadStartSequence()
        {
            this.Read(UniversalTags.SEQUENCE);
        }

        public string ReadUTF8String(Tag tag = null)
        {
            if (null == tag)
            {
                tag = UniversalTags.UTF8String;
            }

            return this.Read(tag).GetUTF8String();
        }

        public byte[] ReadOctetString(Tag tag = null)
        {
            tag = tag ?? UniversalTags.OCTET_STRING;
            return this.Read(tag).Value;
        }

        public ObjectIdentifier ReadObjectIdentifier(Tag tag = null)
        {
            tag = tag ?? UniversalTags.OBJECT_IDENTIFIER;
            return new ObjectIdentifier(this.Read(tag).Value);
        }

        public int ReadInt32(Tag tag = null)
        {
            if (null == tag)
            {
                tag = UniversalTags.INTEGER;
            }
            return this.Read(tag).GetInt32();
        }

        public long ReadInt64(Tag tag = null)
        {
            if (null == tag)
            {
                tag = UniversalTags.INTEGER;
            }
            return this.Read(tag).GetInt64();
        }

        public ulong ReadUInt64(Tag tag = null)
        {
            if (null == tag)
            {
                tag = UniversalTags.INTEGER;
            }
            return this.Read(tag).GetUInt64();
        }
    } // BERReader
}
