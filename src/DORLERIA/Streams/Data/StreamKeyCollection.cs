/*
 * Wraps a list of stream keys; the list stays null until it is assigned.
 */
using System.Collections.Generic;
using System.Security.Cryptography;


namespace DORLERIA.Streams.Data
{
    public class StreamKeyCollection 
    { 
        public List<byte[]> StreamKeys;

        public StreamKeyCollection() { }
    }
}
