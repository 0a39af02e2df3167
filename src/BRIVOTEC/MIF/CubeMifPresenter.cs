using System;
using System.Collections.Generic;
using System.Linq;
using Common;
using Common.Stateful;
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Infrastructure.Events;
using BRIVOTEC.Network;
using global::MIF;
using global::MIF.Provider;

namespace BRIVOTEC.MIF {
    /// <summary>
    /// Presents network components to the local MI infrastructure.
    /// </summary>
    public class CubeMifPresenter : StatefulObject {

        #region Public

        /// <summary>
        /// Gets a reference to the singleton component registry.
        /// </summary>
        protected ComponentRegistry Registry => ComponentRegistry.Instance;

        /// <summary>
        /// Gets a pointer to the current MI manager instance.
        /// </summary>
        protected MIManager Manager => MIManager.Instance;

        /// <summary>
        /// Gets a reference to the current pipe provider in use.
        /// </summary>
        protected MINamedPipeProvider PipeProvider { get; private set; }

        /// <summary>
        /// Default class constructor.
        /// </summary>
        public CubeMifPresenter() {
            // Keyed by the component object itself; one wrapper per component, which guards
            // against duplicate registrations.
            _sources=new Dictionary<object,CubeMifSourceWrapper>();

            // events from the public interface:
			AddHandler<StartEvent>(ProcessStart);
			
			// internal events:
			AddHandler<ComponentEvent>(ProcessComponent);
			AddHandler<EnableEvent>(ProcessEnable);
			AddHandler<DisposeEvent>(ProcessDispose);
        }

        /// <summary>
        /// Invokes the <see cref="DisposeEvent"/> to eventually remove all
        /// event handlers. The object can no longer be used after this call.
        /// </summary>
        /// <param name="disposing">Specify if disposing.</param>
        protected override void Dispose(bool disposing) {
            // Disposal runs through the event queue so leaving Final and stopping the pipe happen
            // in the same order as other events.
            QueueEvent(new DisposeEvent());
            base.Dispose(disposing);
        }

        /// <summary>
        /// Starts observing the component registry.
        /// </summary>
        public void Start() {
            QueueEvent(new StartEvent());
        }

        /// <summary>
        /// Enables or disables MIF presentation of network components.
        /// </summary>
        /// <param name="enable">True to enable, false to disable.</param>
        public void Enable(bool enable) {
            var queued=QueueEvent(new EnableEvent(enable));
            // Blocks the caller until the pipe has started or stopped, and surfaces any error from
            // that step.
            queued.WaitAndValidate();
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Overridden to disable trace.
        /// </summary>
        protected override bool ShowEvents => false;

        /// <summary>
        /// Disables trace of sources.
        /// </summary>
        protected bool ShowSources => false;

        /// <summary>
        /// Disables verbose trace.
        /// </summary>
        protected bool Verbose => false;

        /// <summary>
        /// Callback to handle state machine enter events.
        /// </summary>
        protected override void OnEnterState(StateBase snew) {
            base.OnEnterState(snew);

            if (snew is Starting) {
                OnEnterStarting();
            } else if (snew is Final) {
                // Entering Final always stops the pipe, so disposal needs no separate
                // Enable(false).
                PipeStop();
                Registry.ComponentAdded-=OnComponentRegistryChange;
                Registry.ComponentRemoved-=OnComponentRegistryChange;
            }
        }

        // when starting, wait for new instances to appear:
        private void OnEnterStarting() {
            // Subscribing before listing current components means a component added in between is
            // not lost; the duplicate check in ProcessComponent absorbs any double report.
            Registry.ComponentAdded+=OnComponentRegistryChange;
            Registry.ComponentRemoved+=OnComponentRegistryChange;
            var components=Registry.GetComponents().Where(ShouldComponentBePresented);
            foreach (var c in components) {
                QueueEvent(new ComponentEvent(c,true));
            }
        }

        // happens whenever the component registry changes:
        private void OnComponentRegistryChange(object sender,ComponentRegistryEventArgs e) {
            // Registry events arrive on the registry's thread and are moved to the event loop;
            // other codes are ignored.
            switch (e.Code) {
                case ComponentRegistryEventCode.Added:
                    QueueEvent(new ComponentEvent(e.Component,true));
                    break;
                case ComponentRegistryEventCode.Removed:
                    QueueEvent(new ComponentEvent(e.Component,false));
                    break;
            }
        }

        // event handlers ...

        // processes start events:
        private void ProcessStart(StartEvent e) {
            if (State is Initial) {
                SetState(new Starting());
            }
        }

        // processes component registry events:
        private void ProcessComponent(ComponentEvent e) {
            CubeMifSourceWrapper w;
            if (e.Insert) {
                // Only network management nodes are presented, and a component already present is
                // not registered twice.
                if (ShouldComponentBePresented(e.Component) && !_sources.ContainsKey(e.Component)) {
                    w=new CubeMifSourceWrapper(e.Component);
                    Trace(ShowSources,"M4111-20: CUBE/MIF insert ["+w+"] ...");
                    _sources.Add(w.Component,w);
                    Manager.Register(w,w.SourceParameters);
                }
            } else {
                // Removal of an unknown or unpresented component does nothing.
                if (_sources.TryGetValue(e.Component,out w)) {
                    Trace(ShowSources,"M4111-21: CUBE/MIF remove ["+w+"] ...");
                    Manager.UnRegister(w);
                    _sources.Remove(w.Component);
                }
            }
        }

        // processes enable requests:
        private void ProcessEnable(EnableEvent e) {
            Exception error=null;
            try {
                // Enabling twice or disabling twice does nothing; only a change starts or stops
                // the pipe.
                if (e.Enable && PipeProvider==null) {
                    PipeStart();
                } else if (!e.Enable && PipeProvider!=null) {
                    PipeStop();
                }
            } catch (Exception x) {
                error=x;
            }
            // Always completed, with the error if start or stop threw, so Enable never waits
            // forever.
            e.Complete(error);
        }

        // starts the MIF pipe:
        private void PipeStart() {
            Trace(Verbose,"M4111-22: CUBE/MIF pipe provider starting ...");
            PipeProvider=new MINamedPipeProvider();
            PipeProvider.Start();
        }

        // stops the MIF pipe:
        private void PipeStop() {
            if (PipeProvider!=null) {
                PipeProvider?.Dispose();
                // Cleared after disposal so a later Enable(true) creates a new provider.
                PipeProvider=null;
                Trace(Verbose,"M4111-23: CUBE/MIF pipe provider stopped.");
            }
        }        

        // processes dispose requests:
        private void ProcessDispose(DisposeEvent e) {
            // Repeated disposal does not enter Final again, so the pipe is stopped once.
            if (State is not Final) {
                SetState(new Final());
            }
        }

        #endregion

        #region Internals

        // the presentation list:
        private readonly Dictionary<object,CubeMifSourceWrapper> _sources;

        // determines if a given component will be presented:
        private bool ShouldComponentBePresented(object component) {
            return component is INetworkManagementNode;
        }

        // go to this to start:
        private class Starting : StateBase {
            public Starting() {}
        }

        // processing events:
        private class Running : StateBase {
            public Running() {}
        }

        // internal events:
        protected class StartEvent : EventBase {
            public StartEvent() {}
        }
        protected class ComponentEvent : EventBase {
            public object Component { get; }
            public bool Insert { get; }
            public ComponentEvent(object component,bool insert) {
                Component=component;
                Insert=insert;
            }
        }
        protected class EnableEvent : WaitableEventBase {
            public bool Enable { get; }
            public EnableEvent(bool enable) {
                Enable=enable;
            }
        }
        protected class DisposeEvent : EventBase {
            public DisposeEvent() {}
        }

        #endregion
    }
}
