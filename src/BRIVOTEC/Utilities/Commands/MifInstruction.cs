/*
 * Manages the MIF components on this node. Parse collects action words, and execution maps each
 * one to a task that reports the host, starts a host service, starts a client or enables the
 * presenter. Each start action first looks in the component registry and does nothing when a
 * matching component is already registered. Without actions, the status report is shown. All
 * chosen actions are started together and awaited with Task.WhenAll, so their order on the command
 * line does not fix their order of execution.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using BRIVOTEC.Infrastructure;
using BRIVOTEC.MIF;
using BRIVOTEC.MIF.Abstract;
using BRIVOTEC.Network;

using Common;

using MIF.Logging;

#endregion

namespace BRIVOTEC.Utilities.Commands
{
    [AdapterCommand("mif")]
    class MifInstruction : Abstract.Instruction
    {
        #region
        public List<String> Actions { get; } = new List<String>();
        #endregion

        #region Instance
        public static MifInstruction Parse(String[] arguments)
        {
            int s = 1;
            var instruction = new MifInstruction();

            foreach (var argument in arguments.Skip(1))
            {
                if (1 == s)
                {
                    // Options are not accepted: a dash-prefixed argument fails the parse with an
                    // ArgumentException.
                    if (argument.StartsWith("-"))
                    {
                        throw new ArgumentException($@"E5177-04: option {argument.Quote(QuoteFormat.SingleQuoteEscapeDuplicate)} was not supported.");
                    }

                    instruction.Actions.Add(argument);
                }

            }

            return instruction;
        }
        #endregion

        #region Methods
        protected override async System.Threading.Tasks.Task ExecuteOverride()
        {
            // Delegates are collected first, so an unknown action throws before any action has
            // run.
            var tasks = new List<Func<Task>>();

            if (this.Actions.Any() == false)
            {
                this.Actions.Add("status");
            }

            foreach (var action in Actions)
            {
                switch (action)
                {
                    case "status":
                        tasks.Add(Status);
                        break;
                    case "host":
                        tasks.Add(Host);
                        break;
                    case "client":
                        tasks.Add(Client);
                        break;
                    case "enable":
                        tasks.Add(Enable);
                        break;
                    default:
                        // An unknown word aborts the whole command, including valid actions listed
                        // before it.
                        throw new ArgumentException($@"E5177-08: action was not supported.");
                }
            }

            // Each delegate is invoked while WhenAll enumerates the selection; Status, Enable and
            // Client complete synchronously, so only Host can still be pending.
            await Task.WhenAll(tasks.Select((t) => t.Invoke()));
        }

        Task Status()
        {
            var r = GetHostService();

            // The host counts as enabled exactly when a CubeMifHostService is registered.
            if (r != null)
            {
                Print($@"M5177-06: MIF host at {r.Address?.ToString()}.");
            }
            else
            {
                Print($@"M5177-06: MIF host is not enabled.");
            }

            return Task.CompletedTask;
        }

        Task Enable()
        {
            // The presenter is looked up by concrete type; when one exists the command prints
            // nothing.
            var c = ComponentRegistry.Instance.GetComponents().OfType<CubeMifPresenter>().FirstOrDefault();

            if (c == null)
            {
                var p = new CubeMifPresenter();
                // The presenter is started before Enable(true) is called on it.
                p.Start();
                p.Enable(true);
                var logger = new MILogCollector();
                var ps = new MIPerformanceStatistics();

                Print($@"M4118-02: MIF management information enabled.");
            }

            return Task.CompletedTask;
        }

        async Task Host()
        {
            var r = GetHostService();

            if (r == null)
            {
                var h = new CubeMifHostService(this.Adapter);
                Print($@"M5177-12: MIF host is starting ...");
                // Start is awaited, so the mif command completes only after the host start has
                // finished.
                await h.Start();
            }
        }

        Task Client()
        {
            var c = GetClient();

            if (c == null)
            {
                ICubeMifClient h = new CubeMifClient(this.Adapter);
                h.Start();
            }

            return Task.CompletedTask;
        }

        /// <summary>
        /// Both lookups return the first matching registered component, or null when there is none.
        /// </summary>
        CubeMifHostService? GetHostService() => ComponentRegistry.Instance.GetComponents().OfType<CubeMifHostService>().FirstOrDefault();

        ICubeMifClient? GetClient() => ComponentRegistry.Instance.GetComponents().OfType<ICubeMifClient>().FirstOrDefault();
        #endregion
    }
}
