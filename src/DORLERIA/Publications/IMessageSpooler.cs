/*
 * Declares a message spooler that fetches channels, reads and gets messages, clears, and saves
 * either through Save or to a given stream with SaveTo; it offers both Dispose and DisposeAsync.
 */
using DORLERIA.Messages;
using DORLERIA.Messages.Data;
using DORLERIA.Publications.Data;
using System;
using System.Threading.Tasks;

namespace DORLERIA.Publications {
  public interface IMessageSpooler : IDisposable {
    Task<ChannelStatus> Fetch(ChannelParameters p = null);
    Task<MessageResultCollection> Read(MessageReadingParameters parameters = null);
    Task<MessageResult> GetMessage(string pid);
    Task Clear();
    Task DisposeAsync();
    Task Save();
    void SaveTo(System.IO.Stream destination);
  }
}
