/*
 * A header holding a list of mail addresses, built either by parsing a header value or from
 * address objects. Parsing reads tokens from HeaderParser and gathers text tokens until an email
 * address token arrives. That text becomes the address's display name, with RFC 2047 words decoded
 * when the raw text fails validation. Building from objects encodes each address for the header
 * and joins them with a comma and a space.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using Common.Tokens;
using Serialization.Encodings;

namespace Serialization.MIME.Headers
{
    public abstract class ParticipantHeader : InternetHeader
    {
        private readonly AddressCollection _addresses;

        public IEnumerable<MimeMailAddress> Addresses => _addresses;

        public ParticipantHeader(string key, string value) : base(key, value)
        {
            _addresses = new AddressCollection();
            // The collection must exist before parsing, because LoadValue adds to it.
            LoadValue(value);
        }

        /// <summary>
        /// MakeValue is static because it runs in the base constructor call, before any instance
        /// field is set.
        /// </summary>
        public ParticipantHeader(string key, IEnumerable<MimeMailAddress> arguments) : base(key, MakeValue(arguments))
        {
            _addresses = new AddressCollection();
            _addresses.AddRange(arguments);
        }

        private void LoadValue(string value)
        {
            HeaderParser scanner = new HeaderParser(value, false);

            List<string> textlist = new List<string>();

            for (; ; )
            {
                Token token = scanner.ReadToken();

                if (token is EndOfFile)
                    break;

                if (token is EmailAddress)
                {
                    string address = token.Value;

                    MimeMailAddress addr = new MimeMailAddress { Address = address };

                    // Text tokens seen since the previous address form this address's display
                    // name. Text after the last address is discarded.
                    if (textlist.Any())
                    {
                        string display = textlist.ToSeparatorList(string.Empty);

                        // Raw text that already validates is used as it is, with no trimming or
                        // decoding.
                        if (!NameValidation.ValidateDisplayName(display))
                        {
                            display = textlist.ToSeparatorList(string.Empty);

                            display = new Regex(@"\s+").Replace(display, (m) => " ");

                            display = this.DecodeDisplayName(display);

                            // A name that still fails both checks is logged and kept anyway.
                            if (!NameValidation.ValidateDisplayName(display) &&
                                !NameValidation.ValidateEmailName(display))
                            {
                                Log.CreateWarning().WithSeverity(LogSeverity.forward).WithHeader("W2365-05: MAIL participant " + address + " header [" + GetType().Name + "] display name " + display.CQuote() + " was invalid.")
    .WithData(value).Submit();
                            }
                        }

                        // DisplayName stays unset when the text only repeats the address.
                        if (addr.DisplayName != display && addr.Address != display)
                        {
                            addr.DisplayName = display;
                        }
                    }

                    _addresses.Add(addr);

                    textlist.Clear();
                }
                else if (token is AngleBracketLeft)
                {
                    // Skip <, not important at this level
                }
                else if (token is AngleBracketRight)
                {
                    // Skip >, not important at this level
                }
                else if (token is CommaSeparator)
                {
                    // Skip , , not important at this level
                }
                else if (token is Semicolon)
                {
                    // Skip ; , not important at this level
                }
                else
                {
                    textlist.Add(token.Value);
                }
            }
        }

        private string DecodeDisplayName(string argument)
        {
            // Quotes and whitespace are trimmed on both sides of decoding, so a quoted
            // "=?utf-8?Q?Ann?=" becomes Ann.
            argument = argument.Trim('\'', ' ', '\r', '\n', '\t', '"');

            argument = new Rfc2047Encoding().Decode(argument);

            argument = argument.Trim('\'', ' ', '\r', '\n', '\t', '"');

            return argument;
        }

        private static string MakeValue(IEnumerable<MimeMailAddress> arguments) =>
            arguments.Select((e) => e.GetEncodedForHeader()).ToSeparatorList(", ");
    }
}
