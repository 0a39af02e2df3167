/*
 * Data row describing one HTTP connection: its endpoints, start time, bytes received and sent,
 * application, and whether it is secure. StartTime carries a "date-time" column descriptor.
 */
using System;
using Common;
using MIF.Data.Attributes;

namespace Communication.Interfaces.HTTP.MIF
{
  public class HttpConnectionMI
  {
    public string RemoteEndPoint;
    public string LocalEndPoint;
    [ColumnDescriptor("date-time")]
    public DateTime StartTime;
    public long BytesReceived;
    public long BytesSent;
    public string Application;
    public bool IsSecure;
  }
}
