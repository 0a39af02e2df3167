/*
 * Appends one pipe-separated trace line per reported message to a file, but only while
 * OutputFileName is set; a shared lock serializes appends from concurrent callers.
 */
using System.Text;
using System.IO;
using Common;
using BRIVOTEC.Network.Logical;

namespace BRIVOTEC.Network.Diagnostics;

    public static class NetworkDiagnosticMonitor
    {
        public static string OutputFileName {get;set;}

        public static void Report(INetworkAdapter adapter, Message message)
        {
            if (OutputFileName != null)
            {
                // SyncRoot is a single static object, so all Report calls in the process take
                // turns on the file.
                lock (SyncRoot)
                {
                    File.AppendAllText(OutputFileName,ConvertToTraceRecord(adapter,message));
                }
            }
        }

        private static string ConvertToTraceRecord(INetworkAdapter adapter, Message message)
        {
            StringBuilder output = new StringBuilder();
            // Six fields: network name, sender, recipient, Q for a request or R otherwise, message
            // kind, and the timestamp in round-trip "O" format.
            string[] values = {adapter.NetworkName,message.Sender.ToPrintableString(),message.Recipient.ToPrintableString(),(message.IsRequest)?"Q":"R",MessageClass.GetMessageType(message).Kind.ToString(),message.Timestamp.ToString("O") };

            output.AppendLine("D5233-05: " + values.ToSeparatorList("|"));
            return output.ToString();
        }

        private static object SyncRoot {get;} = new ();
    }
