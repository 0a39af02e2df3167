/*
 * Encodes lock requests into one byte array. Each request is written in turn as one header byte,
 * followed by zero, one or two object IDs depending on its lock type. A lock type other than
 * database, schema or table throws partway through, and no array is returned.
 */
using System.Collections.Generic;
using System.IO;
using SQL2DB.Diagnostics;
using SQL2DB.Extensions;
using SQL2DB.LogicalSchema;

namespace SQL2DB.PhysicalSchema
{
    internal class LockRequestWriter
    {
        public static byte[] Encode(IEnumerable<ILockRequest> arguments)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                foreach (ILockRequest request in arguments)
                {
                    // The low four bits of LockType fill the high nibble, and bit 0 is 1 when
                    // LockMode is non-zero; a LockType value of 3 with a non-zero mode gives 0x31.
                    byte loc = (byte)(((int)request.LockType & 15) << 4 | ((request.LockMode != 0) ? 1 : 0));
                    ms.WriteByte(loc);
                    switch (request.LockType)
                    {
                        // A database lock has no target ID, so only the header byte is written.
                        case LOCK_TYPE.LockDatabase:
                            break;
                        case LOCK_TYPE.LockSchema:
                            EncodeObjectID(ms, request.SchemaID);
                            break;
                        case LOCK_TYPE.LockTable:
                            EncodeObjectID(ms, request.SchemaID);
                            EncodeObjectID(ms, request.TableID);
                            break;
                        default:
                            throw new System.NotSupportedException("E4413-02: lock-type " + request.LockType.ToString() + " not supported.");
                    }
                }
                return ms.ToArray();
            }
        }

        private static void EncodeObjectID(Stream s, int objectid)
        {
            // Negative IDs fail this check; the ID is then cast to short and written through
            // WriteInt16.
            RuntimeChecking.Check(0 <= objectid);
            s.WriteInt16((short)objectid);
        }
    }
}
