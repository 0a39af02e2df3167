/*
 * Message that carries an access token, a quota action, a byte count and a list of quota promises.
 */
using System;
using System.Collections.Generic;
using BRIVOTEC.Security.Data;

using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Messages.Abstract;
using BRIVOTEC.Network.Physical.Serialization;

namespace BRIVOTEC.Consensus.Messages;

public class QuotaControlMessage : ContingentMessage
{
    public const ushort TypeID = 18;

    /// <summary>
    /// Action says what is being asked; BytesAffected and Promises are its data.
    /// </summary>
    public QuotaInquiryAction Action;
    public long BytesAffected;
    public List<QuotaPromise> Promises;

    public QuotaControlMessage() : base ()
    { }
}
