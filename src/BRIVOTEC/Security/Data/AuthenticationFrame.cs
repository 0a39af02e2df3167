/*
 * Plain container for one authentication protocol frame and its outcome.
 */
using System;

namespace BRIVOTEC.Security.Data;

public class AuthenticationFrame
{
    public Int32 ProtocolID;

    public Byte[] ProtocolData;

    public Int32 Disposition;

    public String ErrorMessage;
}
