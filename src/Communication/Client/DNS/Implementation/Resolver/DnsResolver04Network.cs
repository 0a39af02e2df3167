/*
 * Carries transactions over UDP as a chain of queued events. ProcessSendRequest serializes the
 * request and calls OnSend, which opens a UdpClient, arms a receive timeout and starts an
 * asynchronous send. The I/O callbacks run outside the machine and only queue events.
 * ProcessReceiveResponse checks the transaction ID, deserializes the reply and completes the
 * waiter. Timeouts and failures become ErrorEvents, which give OnTransferError a chance to retry
 * before the transaction is completed with the error. Every path ends in CleanupRequest, which
 * cancels the timer and disposes the socket.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;

using Common;
using Communication.Client.DNS.Exceptions;
using Communication.Diagnostics;
using Communication.Interfaces;
using Communication.Interfaces.DNS;
using Communication.Interfaces.DNS.Query;
using Communication.Interfaces.DNS.Serialization;

namespace Communication.Client.DNS.Implementation.Resolver;

public abstract class DnsResolver04Network : DnsResolver02Cache
{
    private class SendCompleteEvent : DnsResolverEvent { }

    private class IoTimeoutEvent : DnsResolverEvent { public readonly DnsResolverEvent Previous; public IoTimeoutEvent(DnsResolverEvent previous) { Previous = previous; } }

    public DnsResolver04Network()
    {
        this.AddHandler<SendRequestEvent>(ProcessSendRequest);

        this.AddHandler<ReceiveResponseEvent>(ProcessReceiveResponse);
        this.AddHandler<IoTimeoutEvent>(ProcessReceiveTimeout);

        this.AddHandler<ErrorEvent>(ProcessError);
    }

    private void ProcessSendRequest(SendRequestEvent e)
    {
        try
        {
            //
            // Encode and send bytes.
            //
            e.EncodedRequest = Serializer.SerializeMessage(e.Trigger.Request);
            
            OnSend(e);
        }
        catch (Exception exception)
        {
            // Any failure in serializing or sending is routed through the same error path as I/O
            // failures, so retry handling stays in one place.
            this.QueueEvent(new ErrorEvent(exception, e));
        }
    }

    private void ProcessReceiveResponse(ReceiveResponseEvent e)
    {
        Exception?
            result = null;
        
        try
        {
            var sent     = e.Previous.EncodedRequest;
            var received = e.EncodedResponse;

            // The first two bytes of a DNS message are its transaction ID. A request starting 0x1A
            // 0x2B accepts only a reply starting 0x1A 0x2B, and a reply shorter than two bytes is
            // rejected.
            if (sent == null || received == null ||
                sent.Length < 2 || received.Length < 2 ||
                sent[0] != received[0] || sent[1] != received[1])
            {
                throw new ArgumentException("E3171-10: DNS response transaction ID does not match request, received from [" + e.RemoteAddress + "].");
            }

            e.Trigger.Response = (DnsResponse)Serializer.DeserializeMessage(e.EncodedResponse!);

            TraceIO(">dns>", e.RemoteAddress!, e.Trigger.Response, e.EncodedResponse!);

            OnTransferSuccess(e.Trigger);
        }
        catch (Exception exception)
        {
            result = exception;
        }
        finally
        {
            // Cleanup runs before Complete, so the timer is cancelled and the socket is released
            // before the waiting caller resumes.
            CleanupRequest(e);
        }

        //
        // Always generate response. On error, return empty result to caller.
        //
        e.Trigger.Complete(result);
    }
    
    private void ProcessReceiveTimeout(IoTimeoutEvent e)
    {
        this.QueueEvent(new ErrorEvent(new DnsTimeoutException("E3171-09: DNS resolver [" + this + "] receive timeout."), e.Previous));
    }

    private void ProcessError(ErrorEvent e)
    {
        var
            argument = e.Source;

        // When OnTransferError has requeued the transaction for another attempt it returns true
        // and the waiter stays pending; otherwise the waiter gets the error.
        if (argument is IWithTransactEvent with && !OnTransferError(with.Trigger, e.Error))
        {
            with.Trigger.Complete(e.Error);
        }

        //
        // Always clean up, failed or otherwise.
        //
        CleanupRequest(argument);
    }

    protected override void OnSend(SendRequestEvent e)
    {
        UpdSendBegin(e);
    }
    
    private void UpdSendBegin(SendRequestEvent e)
    {
        var endpoint = ServerEndPoint;

        if (endpoint == null)
        {
            throw new DnsConfigurationUnavailableException("E3176-04: DNS server endpoint(s) unavailable.");
        }

        UdpClient
            client;
            
        e.Client = client = new UdpClient();

        client.Connect(endpoint);

        // The timer is keyed by the send event, and CleanupRequest cancels it with the same key.
        // After 7 seconds without a reply, an IoTimeoutEvent turns into a DnsTimeoutException.
        Timers.SetTimeout(e, ResponseReceiveTimeout, () => this.QueueEvent(new IoTimeoutEvent(e)));

        TraceIO("<dns<", endpoint, e.Trigger.Request, e.EncodedRequest!);
            
        // Completion arrives on an I/O thread in OnUdpSendComplete, with the send event passed as
        // state.
        client.BeginSend(e.EncodedRequest!, e.EncodedRequest!.Length, OnUdpSendComplete, e);
    }

    private void OnUdpSendComplete(IAsyncResult ar)
    {
        var
            e = (SendRequestEvent)ar.AsyncState!;

        var
            client = (UdpClient)e.Client!;

        try
        {
            //
            // End send.
            //
            client.EndSend(ar);

            var
                nextEvent = new ReceiveResponseEvent(e);

            //
            // Transition to receive with state.
            //
            client.BeginReceive(OnUdpReceiveComplete, nextEvent);
        }
        catch (Exception error)
        {
            // Wraps the socket error so that retry logic and callers see one communication
            // exception type.
            error = new DnsCommunicationException("E3186-21: DNS resolver communication error.", error);
            
            this.QueueEvent(new ErrorEvent(error, e));
        }
    }

    private void OnUdpReceiveComplete(IAsyncResult ar)
    {
        var
            nextEvent = (ReceiveResponseEvent)ar.AsyncState!;

        var
            client = (UdpClient)nextEvent.Previous.Client!;

        try
        {
            // The remote address is written straight into the event, so error messages and traces
            // can name the replying endpoint.
            nextEvent.EncodedResponse = client.EndReceive(ar, ref nextEvent.RemoteAddress);

            //
            // Queue response for processing.
            //
            this.QueueEvent(nextEvent);
        }
        catch (ObjectDisposedException)
        {
            //
            // Normal situation.
            //
        }
        catch (Exception error)
        {
            this.QueueEvent(new ErrorEvent(error, nextEvent));
        }
    }

    /// <summary>
    /// Walks the chain from receive to send to the transaction and stops at anything else. Only the
    /// send stage owns a timer and a socket, so being called twice for the same chain only repeats
    /// the cancel and dispose.
    /// </summary>
    private void CleanupRequest(object? argument)
    {
        while (argument != null)
        {
            if (argument is ReceiveResponseEvent receive)
            {
                argument = receive.Previous;
            }
            else if (argument is SendRequestEvent send)
            {
                argument = send.Trigger;

                Timers.CancelTimeout(send);

                send.Client?.Dispose();
            }
            else
            {
                argument = null;
            }
        }
    }
}
