/*
 * Polls the native library's debug spooler and copies each line found there into the application
 * log. One lazily created instance owns a repeating one-second timer. Enabling starts the timer,
 * and both enabling and every tick queue a fetch event. Events reach the handlers registered in
 * the constructor through the StatefulObject event queue. The first fetch switches on the
 * library's trace option and moves the object from its initial state to Ready before reading.
 */
using Common;
using Common.Stateful;
using SQL2DB.Language;
using SQL2DB.Parser;
using SQL2DB.Records;
using System;
using System.IO;
using System.Timers;

namespace SQL2DB.Interop
{
    public class LibraryLogReader
        : StatefulObject
    {
        public static bool IsEnabled
        {
            get
            {
                // Reads the timer directly, so right after IsEnabled is set it shows the old value
                // until the queued EnableEvent has been handled.
                return Instance.Timer.Enabled;
            }

            set
            {
                // Accessing Instance creates the single instance, and with it the timer, on first
                // use.
                Instance.QueueEvent(new EnableEvent(value));
            }
        }

        private static LibraryLogReader Instance
        {
            get
            {
                return _instance.Value;
            }
        }

        private System.Timers.Timer Timer
        {
            get;
        }

        public LibraryLogReader()
            : base()
        {
            Timer = new System.Timers.Timer(1000);

            Timer.Elapsed += (object? sender, ElapsedEventArgs args) =>
            {
                // Elapsed only queues a fetch; the spooler is read when that event is handled.
                QueueEvent(new FetchEvent());
            };

            // AutoReset keeps the timer firing every 1000 ms until it is disabled.
            Timer.AutoReset = true;

            this.AddHandler<EnableEvent>(this.ProcessEnable);
            this.AddHandler<FetchEvent>(this.ProcessFetch);
        }

        private void ProcessEnable(
            EnableEvent e)
        {
            // Repeating the current setting does nothing, so enabling twice does not queue a
            // second immediate fetch.
            if (Timer.Enabled != e.Enabled)
            {
                Timer.Enabled = e.Enabled;

                if (e.Enabled)
                {
                    // Immediately read the log after it has been enabled.
                    QueueEvent(new FetchEvent());
                }
            }
        }

        private void ProcessFetch(
            FetchEvent e)
        {
            // Initialization runs once: after the switch to Ready, later fetches only read the
            // log.
            if (State is Initial)
            {
                Initialize();
                SetState(new Ready());
            }

            ReadLog();
        }

        public void Initialize()
        {
            VirtualMachine.VdbSetTraceOption(
                "library-log",
                1);
        }

        public void ReadLog()
        {
            // Each read takes up to 128 KiB. Reads repeat until the spooler returns zero or less,
            // so output larger than the buffer is gathered over several calls.
            const int BUFSIZE = 131072;

            MemoryStream? ms = null;
            var buffer = new byte[BUFSIZE];
            StreamReader? sr = null;
            int bufsize = buffer.Length;

            try
            {
                int bytesread;

                do
                {
                    bytesread = VirtualMachine.DbgSpoolerRead(
                        buffer,
                        bufsize);

                    if (0 < bytesread)
                    {
                        // The stream is created only when something was read, so an empty spooler
                        // skips the line loop entirely.
                        ms = ms ?? new MemoryStream();
                        ms.Write(buffer, 0, bytesread);
                    }
                } while (0 < bytesread);

                if (ms != null)
                {
                    ms.Position = 0L;
                    sr = new StreamReader(ms);

                    for(;;)
                    {
                        string? line = sr.ReadLine();

                        if (line == null)
                        {
                            break;
                        }
                        else
                        {
                            Log.Create(LogSeverity.network).WithHeader("DBLIB: >" + line + "<").Submit();
                        }
                    }
                }
            }
            finally
            {
                // Disposing the reader also closes ms; the second Dispose on the MemoryStream has
                // no further effect.
                sr?.Dispose();
                ms?.Dispose();
            }
        }

        private class Ready : StatefulObject.StateBase
        {
            public Ready()
                : base()
            {
            }
        }

        private class EnableEvent : StatefulObject.EventBase
        {
            public bool Enabled;

            public EnableEvent(bool enabled)
            {
                this.Enabled = enabled;
            }
        }

        private class FetchEvent : StatefulObject.EventBase
        {
            public FetchEvent()
            {
            }
        }

        /// <summary>
        /// Lazy builds exactly one instance on first access, using Lazy's default thread-safe
        /// initialization.
        /// </summary>
        private static readonly Lazy<LibraryLogReader> _instance = new Lazy<LibraryLogReader>(() =>
        {
            return new LibraryLogReader();
        });
    }
}
