/*
 * Builds and checks the per-message authentication data that ties a message to a session. The
 * sender encodes the session identifier and a fresh sequence number from the session's message
 * protection as a BER sequence. The receiver decodes that sequence from the message and compares
 * both fields against its own session, logging one warning and throwing a combined exception on
 * failure.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Security;

namespace BRIVOTEC.Network;

static class AuthenticationDataFomatter
{

    /// <summary>
    /// Each call draws a new sequence number from the session's message protection, so calling it
    /// twice for one message uses up a number.
    /// </summary>
    public static Byte[] CreateMessageAuthenticationData(this IAuthenticationSession session, Message message)
    {
        AuthenticationData adata = new()
        {
            SessionIdentifier = session.SessionIdentifier, 
            SequenceNumber = session.MessageProtection.GenerateSequenceNumber()
        };

        return EncodeAuthenticationData(adata);
    }

    public static void ValidateMessageAuthenticationData(this IAuthenticationSession session, Message message)
    {
        // Errors are collected and reported in one exception.
        List<Exception> errors = null;
        Byte[] bytes = message.AuthenticationData;

        if (bytes == null)
        {
            errors ??= [];
            errors.Add(new Exceptions.SessionIntegrityException("E5200-03: session authentication data missing."));
        }
        else
        {
            AuthenticationData adata = DecodeAuthenticationData(bytes);

            // SequenceEqual compares the identifiers byte by byte rather than by array reference.
            if (!session.SessionIdentifier.SequenceEqual(adata.SessionIdentifier))
            {
                errors ??= [];
                errors.Add(new Exceptions.SessionIdentifierException("E5199-06: session identifier mismatch."));
            }
            // Only checked when the identifier matches, so a foreign message cannot advance
            // the sequence state.
            else if (!session.MessageProtection.VerifySequenceNumber(adata.SequenceNumber))
            {
                errors ??= [];
                errors.Add(new Exceptions.SessionIntegrityException("E5200-04: session sequence mismatch."));
            }
        }

        if (errors != null)
        {
            // At most one error reaches this point, because the missing-data, identifier and
            // sequence checks sit on exclusive branches.
            Exception e = errors.CombineToOne();
            Log.CreateWarning().WithHeader("E5200-02: CUBE.NET authentication validation failed:").WithExceptionData(e).Submit();
            throw e;
        }
    }

    private static Byte[] EncodeAuthenticationData(AuthenticationData adata)
    {
        // The sequence number comes first and the identifier second; DecodeAuthenticationData
        // reads them by position, so both methods must change together.
        return Serialization.BER.BERNode.CreateSequence(new[]
        {
            Serialization.BER.BERNode.CreateSignedInteger(adata.SequenceNumber, null),
            Serialization.BER.BERNode.CreateOctetString(adata.SessionIdentifier, null)
        }).GetOuterBytes();
    }
    private static AuthenticationData DecodeAuthenticationData(Byte[] argument)
    {
        var node = Serialization.BER.BERNode.Parse(argument);

        AuthenticationData adata = new()
        {
            SequenceNumber = node.Nodes[0].GetInt64(),
            SessionIdentifier = node.Nodes[1].Value
        };

        return adata;
    }
}
