/*
 * Exception whose message reads "E4062-07: CUBE network transmission status (code): " followed by
 * the given text.
 */
using System;
using BRIVOTEC.Network.Logical.Data;

namespace BRIVOTEC.Network.Exceptions;

public class TransmissionErrorException : Exception
{
    public TransmissionErrorException(TransmissionStatusCode statuscode, string message): base($"E4062-07: CUBE network transmission status ({statuscode}): {message}")
    {
    }
}
