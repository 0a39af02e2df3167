/*
 * Keeps Win32 timestamps and file attributes sent in PROPPATCH requests and writes them back into
 * later PROPFIND multistatus responses. Capture parses the Z-namespace properties of a
 * propertyupdate and merges them into a cached entry for the target path and for each ancestor
 * path. Populate later finds the entry for each response href and rewrites its prop element.
 * Entries live in one dictionary keyed by rooted path and are never removed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;
using Common;
using Communication.Server.DAV;

namespace Communication.Server.DAV.X5260
{
    public class DavWin32PropCache
    {
        /// <summary>
        /// Keyed by the string from ToRootedPath; GetEntry and Populate lock this dictionary while
        /// reading or adding.
        /// </summary>
        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();

        private class Entry
        {
            private string Path { get; }

            public DavWin32Props Properties { get; } = new DavWin32Props();

            public Entry(string key)
            {
                Path = key;
            }

            public void CaptureRequest(DavWin32Props props, bool directory)
            {
                // Creation time keeps the earlier of the cached and new values, while modified and
                // access times keep the later; a value the request lacks or that failed to parse
                // leaves the cache as is.
                SelectTimestamp(ref Properties.Win32CreationTime, props.Win32CreationTime, false);
                SelectTimestamp(ref Properties.Win32LastModifiedTime, props.Win32LastModifiedTime, true);
                SelectTimestamp(ref Properties.Win32LastAccessTime, props.Win32LastAccessTime, true);
                if (!directory)
                {
                    Properties.Win32FileAttributes = props.Win32FileAttributes ?? Properties.Win32FileAttributes;
                }
                else
                {
                    // Directory entries always report 0x10 whatever the request sent; files take
                    // the requested attributes only when present.
                    Properties.Win32FileAttributes = 0x10; // Directory
                }
                Common.Log.Create(LogSeverity.network)
                    .WithHeader("R5260-19: DAV object " + Path.Quote() + " properties updated:")
                    .WithFormattedData(Properties)
                    .Submit();
            }

            private void SelectTimestamp(ref DateTime? existing, DateTime? given, bool takelater)
            {
                if (existing != null)
                {
                    if (given != null)
                    {
                        if (takelater)
                        {
                            // For example, existing 10:00 and given 11:00 keeps 11:00 when taking
                            // the later value and 10:00 otherwise; when nothing is cached yet, the
                            // given value, even null, is stored.
                            existing = (existing < given) ? given : existing;
                        }
                        else
                        {
                            existing = (existing < given) ? existing : given;
                        }
                    }
                }
                else
                {
                    existing = given;
                }
            }

            public void PopulateResponse(XmlElement prop)
            {
                foreach (var node in prop.ChildNodes.OfType<XmlElement>())
                {
                    if (node.NamespaceURI == DAVXmlDocument.DavNamespaceURI)
                    {
                        switch (node.LocalName)
                        {
                            case "creationdate":
                                {
                                    // DateTime.Parse throws if the response's creationdate text
                                    // cannot be parsed.
                                    var realtime = DateTime.Parse(node.InnerText.Trim());
                                    // Without a cached creation time the response's creationdate
                                    // text is left unchanged.
                                    if (Properties.Win32CreationTime != null)
                                    {
                                        // The cache is pulled back to the response's creation time
                                        // when that is earlier, so the value written below is the
                                        // earlier of the two.
                                        if (realtime < Properties.Win32CreationTime)
                                        {
                                            Properties.Win32CreationTime = realtime;
                                        }
                                        if (Properties.Win32FileAttributes != null)
                                        {
                                            // Attributes without the 0x10 bit mark a file, which
                                            // gets the RFC 1123 "r" format; directories and
                                            // entries with unknown attributes fall through to the
                                            // ISO-style format below.
                                            if ((Properties.Win32FileAttributes & 0x10) == 0)
                                            {
                                                node.InnerText = Properties.Win32CreationTime?.ToString("r");
                                                break;
                                            }
                                        }
                                        node.InnerText = Properties.Win32CreationTime?.ToString("yyyy-MM-ddTHH:mm:ssZ");                                        
                                    }
                                }
                                break;
                            case "getlastmodified":
                                {
                                    if (Properties.Win32LastModifiedTime != null)
                                    {
                                        // Replaces the response's last-modified text with the
                                        // cached time in "r" format; without a cached time the
                                        // original text stays.
                                        node.InnerText = Properties.Win32LastModifiedTime?.ToString("r");
                                    }
                                }
                                break;
                        }
                    }
                }
                // These Z elements are appended after all existing children, one for each cached
                // value that is not null.
                AddAttributeWin32Time(prop, "Win32CreationTime", Properties.Win32CreationTime);
                AddAttributeWin32Time(prop, "Win32LastAccessTime", Properties.Win32LastAccessTime);
                AddAttributeWin32Time(prop, "Win32LastModifiedTime", Properties.Win32LastModifiedTime);
                AddAttributeFileAttributes(prop, "Win32FileAttributes", Properties.Win32FileAttributes);                
            }

            private void AddAttributeWin32Time(XmlElement prop, string name, DateTime? value)
            {
                if (value != null)
                {
                    var timestamp = value.Value;
                    // Creation time PROPPATCH seems to require this format.
                    var comment = prop.OwnerDocument.CreateComment(timestamp.ToString("r"));
                    prop.AppendChild(comment);
                    // Win32 timestamp has 100-nanosecond resolution, truncated to whole seconds.
                    var element = prop.OwnerDocument.CreateElement("Z", name, DAVXmlDocument.MsWin32NamespaceURI);
                    long utcfile = timestamp.ToFileTimeUtc();
                    // Integer division then multiplication drops sub-second ticks:
                    // 132000000012345678 becomes 132000000010000000.
                    utcfile = ((utcfile / 10000000L) * 10000000L);
                    element.InnerText = utcfile.ToString();
                    prop.AppendChild(element);
                }
            }

            private void AddAttributeFileAttributes(XmlElement prop, string name, uint? fa)
            {
                if (fa != null)
                {
                    var value = fa.Value;
                    var element = prop.OwnerDocument.CreateElement("Z", name, DAVXmlDocument.MsWin32NamespaceURI);
                    // Eight uppercase hex digits, so 0x10 is written as 00000010.
                    element.InnerText = value.ToString("X8");
                    prop.AppendChild(element);
                }
            }
        }

        public void Capture(string[] path, DAVXmlDocument document)
        {
            var size = path.Length;
            var props = ParseRequest(document);
            // For path ["a", "b", "c"] this updates a/b/c as a non-directory entry, then a/b and a
            // as directory entries; an empty path updates nothing.
            for (var index = size; index > 0; index--)
            {
                GetEntry(path.Take(index).ToArray())
                    .CaptureRequest(props, index < size);
            }
        }

        public void Populate(DAVXmlDocument response)
        {
            lock (_entries)
            {
                // Only hrefs whose text equals a cached key are touched, and only the first
                // propstat/prop under that href's response is rewritten.
                foreach (XmlElement href in response.SelectNodes("/D:multistatus/D:response/D:href", response.NM))
                {
                    var path = href.InnerText;
                    if (_entries.TryGetValue(path, out Entry entry))
                    {
                        if (href.SelectSingleNode("../D:propstat/D:prop", response.NM) is XmlElement propelement)
                        {
                            entry.PopulateResponse(propelement);
                        }
                    }
                }
            }
        }

        private static DateTime? TryParseWin32TimeInput(string argument)
        {
            // A time with no zone is read as UTC and every result is converted to UTC; unparsable
            // text gives null.
            if (DateTime.TryParse(argument.Trim(),
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime result))
            {
                return result;
            }
            return null;
        }

        private static uint? TryParseFileAttributes(string innerText)
        {
            // HexNumber accepts digits like "00000020" but not a "0x" prefix; failure gives null.
            if (uint.TryParse(innerText,
                    NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint result))
            {
                return result;
            }
            return null;
        }

        private DavWin32Props ParseRequest(DAVXmlDocument document)
        {
            var props = new DavWin32Props();
            // Only Z-namespace children of set/prop are read; unknown names are ignored, and a
            // property listed twice keeps its last value.
            foreach (var prop in document.SelectNodes("/D:propertyupdate/D:set/D:prop/Z:*", document.NM).OfType<XmlElement>())
            {
                switch (prop.LocalName)
                {
                    case "Win32CreationTime": props.Win32CreationTime = TryParseWin32TimeInput(prop.InnerText); break;
                    case "Win32LastAccessTime": props.Win32LastAccessTime = TryParseWin32TimeInput(prop.InnerText); break;
                    case "Win32LastModifiedTime": props.Win32LastModifiedTime = TryParseWin32TimeInput(prop.InnerText); break;
                    case "Win32FileAttributes": props.Win32FileAttributes = TryParseFileAttributes(prop.InnerText); break;
                }
            }
            // The access time is not allowed to be later than the modification time.
            if (props.Win32LastAccessTime != null && props.Win32LastModifiedTime != null)
            {
                if (props.Win32LastAccessTime > props.Win32LastModifiedTime)
                {
                    props.Win32LastAccessTime = props.Win32LastModifiedTime;
                }
            }
            return props;
        }

        private Entry GetEntry(string[] path)
        {
            var fullpath = path.ToRootedPath();
            lock (_entries)
            {
                // The first request for a path creates its entry; later calls return the same
                // instance, so values accumulate across requests.
                if (!_entries.TryGetValue(fullpath, out Entry entry))
                {
                    entry = new Entry(fullpath);
                    _entries.Add(fullpath, entry);
                }
                return entry;
            }
        }
    }
}
