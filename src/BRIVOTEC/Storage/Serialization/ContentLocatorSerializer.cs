/*
 * Turns content locators into byte arrays and back, using a tagged recursive format. Each locator
 * starts with a type byte: 1 is a collection, followed by a record count and that many nested
 * locators, and 2 is a storage locator, followed by its address. The public methods wrap a memory
 * stream around the network frame writer or reader. The private serialize and deserialize pairs
 * call each other recursively, so collections can be nested. Any other locator type or tag throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BRIVOTEC.Consensus.Abstract;
using BRIVOTEC.Network.Physical.Serialization;
using BRIVOTEC.Storage.Data;

namespace BRIVOTEC.Storage.Serialization
{
    public class ContentLocatorSerializer
    {
        /// <summary>
        /// Decodes only the first locator in the array; any bytes after it are ignored.
        /// </summary>
        public IContentLocator Deserialize(byte[] data)
        {
            using (var stream = new MemoryStream(data))
            {
                using (var reader = new NetworkFrameReader(stream, Encoding.UTF8, false))
                {
                    return DeserializeLocator(reader);
                }
            }
        }

        public byte[] Serialize(IContentLocator locator)
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new NetworkFrameWriter(stream))
                {
                    SerializeLocator(writer, locator);
                    return stream.ToArray();
                }
            }
        }

        /// <summary>
        /// Chooses the encoding by runtime type. For example, a collection holding two storage
        /// locators is written as 1, count 2, then 2 with an address, twice.
        /// </summary>
        void SerializeLocator(NetworkFrameWriter writer, IContentLocator locator)
        {
            if (locator is ContentLocatorCollection collection)
            {
                SerializeContentLocatorCollection(writer, collection);
                return;
            }
            if (locator is StorageContentLocator storage)
            {
                SerializeStorageContentLocator(writer, storage);
                return;
            }
            throw new NotSupportedException($"E4081-08: locator [{locator}] serialization was not supported.");
        }

        /// <summary>
        /// The tag byte picks the reader; any value other than 1 or 2 throws, and the message
        /// includes the value.
        /// </summary>
        IContentLocator DeserializeLocator(NetworkFrameReader reader)
        {
            byte magic;
            switch (magic = reader.ReadByte())
            {
                case 1:
                {
                    return DeserializeLocatorCollection(reader);
                }
                case 2:
                {
                    return DeserializeStorageLocator(reader);
                }
                default:
                throw new NotSupportedException($"E4753-07: CUBE storage locator type {magic} was not supported.");
            }
        }

        void SerializeStorageContentLocator(NetworkFrameWriter writer, StorageContentLocator scl)
        {
            writer.Write((byte)2);
            writer.WriteAddress(scl.Location);
        }

        IContentLocator DeserializeStorageLocator(NetworkFrameReader reader)
        {
            var scl = new StorageContentLocator();
            scl.Location = reader.ReadAddress();
            return scl;
        }

        /// <summary>
        /// Elements must not be null, because Count is read directly. Each element is written by
        /// the same dispatcher, which allows nesting.
        /// </summary>
        void SerializeContentLocatorCollection(NetworkFrameWriter writer, ContentLocatorCollection c)
        {
            writer.Write((byte)1);
            writer.WriteRecordCount(c.Elements.Count);
            foreach (var locator in c.Elements)
            {
                SerializeLocator(writer, locator);
            }
        }

        /// <summary>
        /// The tag was already read by DeserializeLocator. A count of zero gives a collection with
        /// an empty list, not a null list.
        /// </summary>
        IContentLocator DeserializeLocatorCollection(NetworkFrameReader reader)
        {
            var count = reader.ReadRecordCount();
            var cl = new ContentLocatorCollection();
            cl.Elements = new List<IContentLocator>();
            for (var index = 0; index < count; ++index)
            {
                cl.Elements.Add(DeserializeLocator(reader));
            }

            return cl;
        }

    }
}
