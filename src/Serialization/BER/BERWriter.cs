/*
 * Builds a BERNode tree through start and end calls, keeping the open constructed elements on a
 * stack. Leaf writers add a finished node to the innermost open element, and closing an element
 * attaches it to its parent. When the outermost element closes it becomes DocumentNode and, if a
 * stream was given, its full encoding is written there.
 */
using System.IO;
using System.Collections.Generic;

namespace Serialization.BER
{
    public class BERWriter
    {
        private Stream _stream;
        private BERNode _result;

        public bool UseObjectTags { get; set; }

        public BERNode DocumentNode { get { return _result; } }

        public byte[] Data
        {
            get
            {
                // Null until the outermost element has closed; after that the encoding is rebuilt
                // on each read.
                return _result != null ? DocumentNode.GetOuterBytes() : null;
            }
        }

        private Stack<BERNode> _stack = new Stack<BERNode>();

        // construction

        public BERWriter()
        {
        }

        public BERWriter(Stream stream)
        {
            _stream = stream;
        }

        public void WriteStartElement(Tag tag)
        {
            if (!tag.IsConstructed)
            {
                throw new BERException("E2360-03: BER/TLV cannot start writing a primitive element.");
            }

            _stack.Push(new BERNode(tag));
        }

        public void WriteEndElement()
        {
            if (_stack.Count < 1)
            {
                throw new BERException("E2360-02: BER encoding error.");
            }

            var node = _stack.Pop();

            // An empty stack after the pop means the closed element was the root.
            if (_stack.Count == 0)
            {
                _result = node;
                this.ProcessResult();
            }
            else
            {
                _stack.Peek().Nodes.Add(node);
            }
        }

        public void WriteNode(BERNode node)
        {
            // Needs an open element; with an empty stack, Stack.Peek throws
            // InvalidOperationException.
            _stack.Peek().Nodes.Add(node);
        }

        public void WriteNodes(IEnumerable<BERNode> nodes)
        {
            foreach (BERNode node in nodes)
            {
                _stack.Peek().Nodes.Add(node);
            }
        }

        public void WriteStartSequence()
        {
            this.WriteStartElement(UniversalTags.SEQUENCE);
        }

        public void WriteUTF8String(string s, Tag tag = null)
        {
            this.WriteNode(BERNode.CreateUTF8String(s, tag));
        }

        public void WriteOctetString(byte[] s, Tag tag = null)
        {
            this.WriteNode(BERNode.CreateOctetString(s, tag));
        }

        public void WriteInteger(int i, Tag tag = null)
        {
            // The int is widened to long, giving the minimal two's-complement octets from
            // CreateSignedInteger.
            this.WriteNode(BERNode.CreateSignedInteger(i, tag));
        }

        public void WriteInt64(long l)
        {
            this.WriteNode(BERNode.CreateSignedInteger(l));
        }

        public void WriteNull()
        {
            // No value is set, so the node encodes as its tag followed by a zero length.
            this.WriteNode(new BERNode(UniversalTags.NULL));
        }

        private void ProcessResult()
        {
            // Each completed root is written whole; closing a second root writes it after the
            // first and replaces DocumentNode.
            if (_stream != null)
            {
                byte[] bytes = _result.GetOuterBytes();
                _stream.Write(bytes, 0, bytes.Length);
            }
        }

    } // BERWriter
}
