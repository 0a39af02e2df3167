/*
 * Finds a 16-byte marker inside a binary file and decodes the version block that follows it. Read
 * opens the file and calls SearchMagic, which streams the file through a byte-level state machine
 * held in _searchstate and leaves the bytes after the marker in _data. Read then decodes six
 * 32-bit integers from _data. When no marker is found, IsVersionPresent is false and Version,
 * Platform and Bitness are left untouched.
 */
using System;
using Common;
using System.IO;
using System.Linq;

namespace Tools.Build
{
    /// <summary>
    /// Read library version info.
    /// </summary>
    public class LibraryVersionReader
    {
        private static Guid _magic = Guid.Parse("{5427DD0F-152F-4419-BC89-BCE2A9E12BD1}");
        /// <summary>
        /// These start bytes must match one after another before the rest of the marker is
        /// collected; a mismatch resets the search to the beginning.
        /// </summary>
        private byte[] _searchsequence = new byte[] { 0x0F, 0xDD, 0x27, 0x54 };
        /// <summary>
        /// Meaning of the value: 0 to 3 are matched start bytes, 4 to 15 are marker bytes being
        /// collected, 16 means the marker is complete, and values above 16 mean data bytes are
        /// being collected.
        /// </summary>
        private int _searchstate = 0;
        /// <summary>
        /// Magic data search length.
        /// </summary>
        public const int MagicLength = 16;
        /// <summary>
        /// Read length.
        /// </summary>
        public const int VersionDataLength = 64;
        private int _datalength = 0;

        private System.IO.MemoryStream _data;
        private long _offset;

        /// <summary>
        /// Gets the bitness of the library.
        /// </summary>
        public int Bitness { get; private set; }

        /// <summary>
        /// Gets if version is readable.
        /// </summary>
        public bool IsVersionPresent { get; private set; }


        /// <summary>
        /// Gets version that was read.
        /// </summary>
        public Version Version { get; private set; }

        /// <summary>
        /// Gets platform that was read.
        /// </summary>
        public LibraryPlatform Platform { get; private set; }

        /// <summary>
        /// Read version and platform from given file.
        /// </summary>
        /// <param name="filename"></param>
        public void Read(string filename)
        {
            using (var file = File.OpenRead(filename))
            {
                if (this.SearchMagic(file))
                {
                    this.IsVersionPresent = true;
                    // Rewinds the captured buffer, which sits at its end after the writes.
                    _data.Position = 0;
                    // Layout: four int32 version parts, then platform, then bitness, 24 bytes read
                    // little-endian from the start of the captured data; for example, parts 1, 2,
                    // 0 and 5 give version 1.2.0.5.
                    var r = new BinaryReader(_data);
                    var v = new int[4];
                    for (int i=0; i < v.Length; i++)
                        v[i] = r.ReadInt32();
                    this.Version = new Version(v[0], v[1], v[2], v[3]);
                    this.Platform = (LibraryPlatform) r.ReadInt32();
                    this.Bitness = r.ReadInt32();
                }
            }
        }

        /// <summary>
        /// Each call resets the state, the captured data and IsVersionPresent, so a reader can be
        /// reused for another file.
        /// </summary>
        private bool SearchMagic(Stream file)
        {
            byte[] buffer = new byte[16384];
            var searched = new byte[MagicLength];
            _searchstate = 0;
            _data = null;
            this.IsVersionPresent = false;

            int length;
            while (0 < (length = file.Read(buffer, 0, buffer.Length)))
            {
                for (int i=0; i < length; i++)
                {
                    var c = buffer[i];

                    // Record previously searched bytes.
                    if (_searchstate < searched.Length)
                        searched[_searchstate] = c;

                    // Seek for search sequence start.
                    if (_searchstate < _searchsequence.Length)
                    {
                        if (c == _searchsequence[_searchstate])
                        {
                            // Match.
                            _searchstate++;
                        }
                        else
                        {
                            _searchstate = 0;
                        }
                    }
                    else if (_searchstate < MagicLength)
                    {
                        // Record magic.
                        _searchstate++;
                        if  (_searchstate== MagicLength)
                        {
                            // All 16 recorded bytes, including the start bytes, are compared with
                            // the marker's byte form; a mismatch logs both in hex and restarts the
                            // search.
                            if (!new Common.ByteArrayComparer().Equals(searched, _magic.ToByteArray()))
                            {
                                Common.Log.Warning("W2619-13: SQL2DB CLIB magic found but not matched:\n" +
                                    "{0}\n- expected:\n{1}",
                                    searched.ToHex(), _magic.ToByteArray().ToHex());
                                _searchstate = 0;
                            }
                            else
                            {
                                // Start
                                _data = new MemoryStream();
                                // 48 data bytes follow: states 17 through 64 each write one byte,
                                // and state 65 stops the collection.
                                _datalength = 48;
                                _searchstate++;
                            }
                        }
                    }
                    else
                    {
                        // Record data until length.
                        if (_searchstate > MagicLength  + _datalength)
                            break;
                        _data.WriteByte(c);
                        _searchstate++;
                    }
                }

                _offset += length;
            }

            // Success means the full marker matched, even if fewer data bytes followed before the
            // end of the file.
            return (_data != null);
        }
    }
}
