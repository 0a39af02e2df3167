/*
 * Network status message of type 0x0100 carrying optional user text and a list of content objects,
 * built fluently by methods that return the same instance.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network.Logical.Messages;

    public class NetworkStatusMessage : Message
    {
        public const ushort TypeID = 0x0100;

        public string UserText;
        public List<object> Contents;

        public NetworkStatusMessage()
        {
        }

        /// <summary>
        /// A null content is ignored, and the list is created on first use.
        /// </summary>
        public NetworkStatusMessage WithContent(object content)
        {
            if (content != null)
            {
                this.Contents = (this.Contents ?? new List<object>());
                this.Contents.Add(content);
            }

            return this;
        }

        /// <summary>
        /// Only a null sequence is ignored; null items inside the sequence are still added.
        /// </summary>
        public NetworkStatusMessage WithContents(IEnumerable<object> contents)
        {
            if (contents != null)
            {
                this.Contents = (this.Contents ?? new List<object>());
                this.Contents.AddRange(contents);
            }

            return this;
        }

        public NetworkStatusMessage WithTimestamp(DateTime argument)
        {
            this.Timestamp = argument;
            return this;
        }

        public NetworkStatusMessage WithTimestamp()
        {
            return this.WithTimestamp(TimestampFactory.GetNextTimestamp());
        }


        /// <summary>
        /// A request without contents prints "NES-Q"; any contents are appended in parentheses,
        /// separated by commas.
        /// </summary>
        public override string ToString()
        {
            return "NES" + (this.IsRequest ? "-Q" : "-R") + ((this.Contents == null) ? "" : $"({String.Join(", ", this.Contents)})");
        }
    }
