/*
 * Runs an interactive console setup for a repository as an event-driven state machine built on
 * ConfiguratorBase. The constructor registers one handler per event type. Console prompts,
 * background tasks and the dry-run process report back only by queuing events, so state changes
 * happen inside those handlers. OnEnterState reacts to each new state by prompting or by starting
 * work. Parameters are asked in the order of InputStateTypes, with answered ones tracked in
 * InputCompleted, and DoTheNextThing moves on to SaveConfiguration once none are pending. Terminal
 * states release the start events parked in _runwaiters.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Reflection;
using System.Threading.Tasks;

using DORLERIA;
using DORLERIA.Authority;
using DORLERIA.Credentials.Abstract;
using DORLERIA.Credentials.Data;
using DORLERIA.Credentials.Model;
using DORLERIA.Files.Data;
using DORLERIA.Files.Model;
using DORLERIA.Journal.Abstract;
using DORLERIA.Journal.Data;
using DORLERIA.Journal.Model;
using DORLERIA.Links;
using DORLERIA.Product.Abstract;
using DORLERIA.Repositories;
using DORLERIA.Repositories.Data;
using DORLERIA.Security;
using DORLERIA.Security.Cryptography.SSLStreams;
using DORLERIA.Security.Data;
using DORLERIA.Security.Model;
using DORLERIA.Security.Services;
using DORLERIA.Service;
using DORLERIA.Service.Model;
using DORLERIA.Services;
using DORLERIA.Shell;
using DORLERIA.Shell.Abstract;
using DORLERIA.Shell.Commands;
using DORLERIA.Shell.Data;
using DORLERIA.Shell.Model;
using DORLERIA.Workspaces;

using DORLERIA.Security.Abstract;
using DORLERIA.Credentials.Services;

using global::Security.Audit;
using global::Security.Audit.DNS;
using global::Security.Audit.Data;
using global::Security.Audit.Services;

using global::Security.Context;
using global::Security.Principals;
using global::Security.Principals.Constant;
using global::Security.ServiceModel;
using global::Security.ServiceModel.Data;

using Common;
using Common.Stateful;

using Packages;
using Packages.Abstract;

using DRATAVEL.Diagnostics;
using DRATAVEL.Setup.Abstract;
using DRATAVEL.Setup.Actions;
using DRATAVEL.Security;

namespace DRATAVEL.Setup
{
    class AONCUBERepositoryConfigurator : ConfiguratorBase
    {
        /// <summary>
        /// Start events that arrive while a Running state is active are parked here. Completed
        /// releases them normally, Cancelled releases them with an OperationCanceledException, and
        /// Failed releases them with the recorded error.
        /// </summary>
        readonly WaitableEventQueue<StartEvent>       _runwaiters;
        /// <summary>
        /// Lazy, so the runner is built only when a dry run or manifest install first needs it.
        /// WorkingDirectory and the configuration file name are read at that point, not at
        /// construction.
        /// </summary>
        readonly Lazy<CUBE4992DryRunner>  _dryrunner;

        /// <summary>
        /// The order of this array is the order in which parameters are asked. GetPendingInput
        /// creates an instance of the first type not yet in InputCompleted. States not listed here,
        /// such as CertificateMenu or AskWantEdit, are reached only through explicit SetState
        /// calls.
        /// </summary>
        static readonly Type[]  InputStateTypes =
            new[] { typeof(HostName), typeof(RepositoryDisplayName), typeof(DatabaseCatalogName),
                    typeof(DatabaseProvider), typeof(DataDirectory), typeof(RepositoryLocalIPAddress),
                    typeof(VoucherCodeDefault), typeof(ServiceName) };

        CUBE4992DryRunner DryRunner => _dryrunner.Value;

        /// <summary>
        /// Holds the types of input states already answered. Entries are only ever added, so an
        /// answered parameter is not offered again by GetPendingInput for the lifetime of this
        /// instance.
        /// </summary>
        HashSet<Type> InputCompleted { get; }

        /// <summary>
        /// Becomes true once CredentialSet has stored a non-null credential, for example from a
        /// CertificateStatusEvent.
        /// </summary>
        public bool IsCertificatePresent => Credential != null;

        TimerScheduler Timers => TimerScheduler.Instance;

        public AONCUBERepositoryConfigurator ()
        {
            _runwaiters = new ();
            // ValidateDryRunner is passed as the factory, so it runs the first time DryRunner is
            // read.
            _dryrunner = new Lazy<CUBE4992DryRunner>(ValidateDryRunner);
            InputCompleted = new HashSet<Type>();

            // Events are posted with QueueEvent from worker threads and console continuations, and
            // each is routed to the matching handler below.
            AddHandler<StartEvent>(ProcessStart);
            AddHandler<ErrorEvent>(ProcessError);
            AddHandler<CancelEvent>(ProcessCancel);
            AddHandler<ConfigurationLoadedEvent>(ProcessConfigurationLoaded);
            AddHandler<ConfigurationSavedEvent>(ProcessConfigurationSaved);
            AddHandler<ConfigurationValidatedEvent>(ProcessConfigurationValidated);
            AddHandler<CertificateStatusEvent>(ProcessCertificateStatus);
            AddHandler<CertificateRequestEvent>(ProcessCertificateRequest);
            AddHandler<CertificateCreatedEvent>(ProcessCertificateCreated);
            AddHandler<CertificateFailedEvent>(ProcessCertificateFailed);
            AddHandler<RevertFromNestedEvent>(ProcessRevertFromNested);
            AddHandler<DryRunExitedEvent>(ProcessDryRunExited);
            AddHandler<InputLineEvent>(ProcessInputLine);
        }

        /// <summary>
        /// Passed as the first argument of every Trace call in CertificateRequestFromCA, so those
        /// progress messages are gated by this constant.
        /// </summary>
        protected bool ShowCA => false;

        protected bool ShowManifest => true;

        /// <summary>
        /// State tracing follows the DRATAVELConfiguratorStateTraceFlag trace flag instead of a
        /// constant.
        /// </summary>
        protected override bool ShowState => ClassTrace.IsTraceEnabled(typeof(DRATAVELConfiguratorStateTraceFlag));

        /// <summary>
        /// Builds a process that reruns the entry program in run mode with verbose output and this
        /// configuration file. For example, an entry assembly at app.dll becomes app.exe, started
        /// with the arguments "-v -c &lt;config file&gt; run" joined by spaces. Hooking OnExited
        /// turns the process exit into a DryRunExitedEvent, and that event drives the next state
        /// change.
        /// </summary>
        CUBE4992DryRunner ValidateDryRunner ()
        {
            var runner = new CUBE4992DryRunner();
            var filename = Assembly.GetEntryAssembly().Location;
            var arguments = new List<string>();
            runner.WorkingDirectory = WorkingDirectory;
            filename = Path.ChangeExtension(filename, ".exe"); // current runtime is abstracted, take native instead.
            runner.FileName = filename;
            arguments.Add("-v");
            arguments.Add("-c " + GetConfigurationFileName());
            arguments.Add("run");
            runner.Arguments = arguments.ToSeparatorList(" ");
            runner.ShowOutput = true;
            runner.OnExited += OnDryRunExited;

            Trace(true, "M4993-12: using dry runner configuration:\n"
                        + (new { runner.WorkingDirectory, runner.FileName, runner.Arguments}).ToDebugString());
            return runner;
           
        }

        /// <summary>
        /// The returned task belongs to the queued StartEvent. ProcessStart decides whether it
        /// completes at once or waits in _runwaiters until a terminal state.
        /// </summary>
        public override Task Start ()
        {
            return QueueEvent(new StartEvent()).Task;
        }


        /// <summary>
        /// Each state either shows a prompt through StartInputLine, whose reply returns as an
        /// InputLineEvent to ProcessInputLine, or starts work that later posts its own result
        /// event. States not matched here, such as Validation or CertificateRequesting, do nothing
        /// on entry.
        /// </summary>
        protected override void OnEnterState (StateBase snew)
        {
            base.OnEnterState (snew);

            // Detection runs on a worker thread. ProcessConfigurationLoaded accepts the
            // loaded-configuration event only while the state is still Detection.
            if (State is Detection)
            {
                // on its way
                Task.Factory.StartNew(ConfigurationDetect);
            }
            else if (State is ShouldInput snext)
            {
                // Shows the current value, read by reflection from P. Only the exact reply "y"
                // re-enters the parameter's own state; any other reply keeps the value.
                StartInputLine($"M4985-15: parameter [{snext.Next}] value {ReadParameter(snext.Next).Quote()} modify (y|N)? ");
            }
            else if (State is HostName)
            {
                // The bracketed label shows the current value. An empty reply keeps it, because
                // AcceptArgument falls back to that default.
                StartInputLine($"{ParameterGetLabel(P.HostName)}> ", header : "U4734-12: Qualified Repository Name");
            }
            else if (State is RepositoryDisplayName)
            {
                // When no display name is set yet, the host name is shown as the default, matching
                // the fallback in AcceptRepositoryDisplayName.
                StartInputLine($"{ParameterGetLabel(P.RepositoryDisplayName ?? P.HostName)}> ", header: "U4993-11: Repository Display Name");
            }
            else if (State is DatabaseCatalogName)
            {
                StartInputLine($"{ParameterGetLabel(P.DatabaseCatalogName)}> ", header: "U4737-11: Database Catalog Name");
            }
            else if (State is DatabaseProvider)
            {
                // Replies are mapped in AcceptDatabaseProvider, which recognizes 1, 2, MSSQL and
                // VDB. Any other reply gives a warning and leaves the parameter pending, so this
                // prompt repeats.
                StartInputLine($"{ParameterGetLabel(P.DatabaseProvider)}> ", header: "U4831-10: Database Provider"
                               , options: new [] { @" 1) Microsoft SQL Server", @" 2) SQL2DB", @" 3) PostgreSQL" });
            }
            else if (State is DataDirectory)
            {
                StartInputLine($"{ParameterGetLabel(P.DataDirectory)}> ", header: "U4734-09: Data Directory");
            }
            else if (State is RepositoryLocalIPAddress)
            {
                StartInputLine($"{ParameterGetLabel(P.RepositoryLocalIPAddress)}> ", header: "U4735-14: CUBE Repository Local IP Address");
            }
            else if (State is VoucherCodeDefault)
            {
                StartInputLine($"{ParameterGetLabel(P.VoucherCodeDefault)}> ", header: "U4993-22: Default Voucher Code");
            }
            else if (State is ServerCertificate)
            {
                StartInputLine($"[ServerCertificate]: ");
            }
            else if (State is ServiceName)
            {
                StartInputLine($"{ParameterGetLabel(P.ServiceName)}> ", header: "U4980-03: ServiceName");
            }
            else if (State is SaveConfiguration)
            {
                // After the write, ProcessConfigurationSaved moves on to certificate checking,
                // which then leads to validation.
                ConfigurationWrite();
            }
            else if (State is CertificateChecking)
            {
                // Runs synchronously on entry. It posts a CertificateStatusEvent or an ErrorEvent,
                // which is handled after this state change finishes.
                CertificateCheck();
            }
            else if (State is CertificateMenu)
            {
                // issue user interface to make a choice
                StartInputLine(null, "U4735-19: Repository Certificate"
                               , new[] { " 1) Generate Local Certificate"
                                       , " 2) Request CUBE256 Repository Certificate"
                                       , ""
                                       , " M) Main Menu"
                                       , " Q) Quit"
                               });
            }
            else if (State is AskWantEdit)
            {
                // Label "[1]" marks the default: an empty or unrecognized reply falls into the
                // same branch as choice 1 in ProcessInputLine.
                StartInputLine("Enter choice [1]> ", "M4985-23: Configuration exists, choose what to do:"
                                              , new[] { " 1) Keep configuration"
                                                      , " 2) Modify configuration"
                                                      , " 3) Renew repository certificate"
                                                      , " 4) View configuration"
                                                      , " 5) Check configuration"
                                                      , ""
                                                      , " R) Dry Run"
                                                      , " M) Manifest Validation"
                                                      , ""
                                                      , " Q) Quit without saving"
                                              });
            }
            else if (State is ConfigurationPrint)
            {
                ConfigurationSummary();
            }
            else if (State is ConfigurationValidating)
            {
                // Validation runs on a worker thread. Its outcome returns as a
                // ConfigurationValidatedEvent, which picks the next state.
                Task.Factory.StartNew(ConfigurationValidate);
            }
            else if (State is ManifestInstall)
            {
                // Action 1 starts the dry-run process, publishes the manifest and optional
                // voucher, then stops. Action 0 below only starts and stops the process.
                DryRunStart(1);
            }
            else if (State is DryRun)
            {
                DryRunStart(0);
            }
            else if (State is Completed)
            {
                // Terminal states release every parked start event, so the task returned by Start
                // finishes here.
                _runwaiters.Complete();
            }
            else if (State is Cancelled)
            {
                _runwaiters.Complete(new OperationCanceledException());
            }
            else if (State is Failed failed)
            {
                _runwaiters.Complete(failed.Error);
            }
        }


        /// <summary>
        /// Requests one console line asynchronously and converts the outcome into an event. A
        /// faulted request becomes an ErrorEvent, a result with null text becomes an empty string,
        /// and an unexpected result type becomes an ErrorEvent wrapping InvalidOperationException.
        /// </summary>
        void StartInputLine (string? label, string? header = null, string?[]? options = null)
        {
            var iparm = new InteractiveConsoleHelper.InputParameters();

            iparm.Label = label;
            iparm.Header = header;
            iparm.Options = options;
            ConsoleHelper.InputRequest(iparm).ContinueWith((t) => {
                var exception = t.Exception;
    
                if (exception != null) {
                    QueueEvent(new ErrorEvent(exception));
                }
                else if (t.Result is InteractiveConsoleHelper.InputResult r) {
                    QueueEvent(new InputLineEvent(r.Text ?? "", r.WasCancelled));
                }
                else {
                    QueueEvent(new ErrorEvent(new InvalidOperationException()));
                }
            });
        }

        /// <summary>
        /// Wraps a current value as a visible default. For example, "db1" becomes "[db1]", and null
        /// becomes an empty label.
        /// </summary>
        string ParameterGetLabel (string? value)
        {
            return value != null ? $"[{value}]" : "";
        }

        /// <summary>
        /// Relies on the state class name matching a data member name on P. For example, a HostName
        /// state reads P.HostName. The cast requires that member to hold a string.
        /// </summary>
        string ReadParameter (StateBase next)
        {
            var fi = P.GetType();
            var name = next.GetType().Name;
            return (string) fi.GetDataMember(name).GetValue(P);
        }


        /// <summary>
        /// From Initial the machine enters Detection, which is a Running state, so the same start
        /// event is then parked. A later Start during the run is parked too. In a terminal state
        /// the event completes immediately.
        /// </summary>
        void ProcessStart (StartEvent e)
        {
            bool waiting = false;

            if (State is Initial)
            {
                SetState(new Detection());
            }

            if (State is Running)
            {
                waiting = _runwaiters.Enqueue(e);
            }

            if (!waiting)
            {
                e.Complete();
            }
        }

        void ProcessError (ErrorEvent e)
        {
            // Only the first error moves the machine to Failed. Errors arriving after that are
            // reported as unhandled instead of replacing the recorded error.
            if (State is not Failed) {
                SetState(new Failed(e.Error));
            }
            else {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessCancel (CancelEvent e)
        {
        }

        /// <summary>
        /// Accepted only during Detection. An existing complete configuration goes through
        /// certificate checking to the AskWantEdit menu. A missing or incomplete one starts asking
        /// for pending parameters. Any exception, including the wrong-state one, is pruned and
        /// posted as an ErrorEvent, which ends in Failed.
        /// </summary>
        void ProcessConfigurationLoaded (ConfigurationLoadedEvent e)
        {
            try
            {
                if (State is Detection)
                {
                    // register parameters loaded by the base class
                    ParametersCapture(e.P);

                    // if configuration file is not present or empty, proceed with user input
                    if (e.IsPresent)
                    {
                        // user can choose to modify parameters if alreay set
                        if (ParametersAreComplete())
                        {
                            // do this, ask step matches
                            SetState(new CertificateChecking(new AskWantEdit()));
                        }
                        else
                        {
                            DoTheNextThing();
                        }
                    }
                    else
                    {
                        DoTheNextThing();
                    }
                }
                else
                {
                    throw new InvalidOperationException($"E4985-10: parameters not expected in state [{State}].");
                }
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                QueueEvent(new ErrorEvent(x));
            }
        }

        void ProcessInputLine(InputLineEvent e)
        {
            try
            {
                // A cancelled console read wins over every state, including menus and parameter
                // prompts.
                if (e.WasCancelled)
                {
                    SetState(new Cancelled());
                }
                else if (State is ShouldInput snext)
                {
                    // we already have a value for this parameter, should we modify it?
                    if (e.Text.Equals("y"))
                    {
                        // ProcessInput event will be handled by the state
                        SetState(snext.Next);
                    }
                    else
                    {
                        // user is not in mood of changing a value, go to next thing to do
                        InputDone(snext.Next);
                        // Marking the parameter done first makes GetPendingInput skip it, so
                        // DoTheNextThing moves to the following parameter.
                        DoTheNextThing();
                    }
                }
                else if (State is HostName)
                {
                    AcceptHostName(e);
                }
                else if (State is RepositoryDisplayName)
                {
                    AcceptRepositoryDisplayName(e);
                }
                else if (State is DatabaseCatalogName)
                {
                    AcceptDatabaseCatalogName(e);
                }
                else if (State is DatabaseProvider)
                {
                    AcceptDatabaseProvider(e);
                }
                else if (State is DataDirectory)
                {
                    AcceptDataDirectory(e);
                }
                else if (State is RepositoryLocalIPAddress)
                {
                    AcceptRepositoryLocalIPAddress(e);
                }
                else if (State is VoucherCodeDefault)
                {
                    AcceptVoucherCodeDefault(e);
                }
                else if (State is ServiceName)
                {
                    AcceptServiceName(e);
                }
                else if (State is CertificateMenu)
                {
                    AcceptCertificateMenu(e);
                }
                else if (State is AskWantEdit)
                {
                    // menu choice
                    switch(e.Text.ToLower()) {
                        // Any unlisted reply, including an empty line, takes this branch: validate
                        // the configuration, then complete.
                        case "1":       // done, end of chapter
                        default:

                            SetState(new ConfigurationValidating(new Completed()));
                            break;
                                
                        case "2":       // modify parameters
                            DoTheNextThing();
                            break;

                        case "3":       // certificate creation/download
                            SetState(new CertificateMenu());
                            break;

                        case "4":       // print parameters
                            // Passing the current AskWantEdit instance as Next lets the nested
                            // state return to this same menu through ProcessRevertFromNested.
                            SetState(new ConfigurationPrint(State!));
                            break;

                        case "5":       // validate parameters
                            // On success, validation continues to this menu instance. On failure,
                            // ProcessConfigurationValidated builds a new AskWantEdit anyway.
                            SetState(new ConfigurationValidating(State!));
                            break;
                            
                        case "r":       // do a dryrun
                            // Stays in DryRun until the child process exits. ProcessDryRunExited
                            // then returns to the menu.
                            SetState(new DryRun());
                            break;  

                        case "m":       // install manifest
                            SetState(new ManifestInstall(State!));
                            break;

                        case "q":       // quit without saving
                        case "x":
                            SetState(new Cancelled());
                            break;
                    }
                }
                else
                {
                    // Reaching here means an input line arrived in a state that does not expect
                    // one. The throw is caught below and becomes an ErrorEvent, so the machine
                    // fails.
                    throw new InvalidOperationException();
                }
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }

        void ProcessConfigurationSaved(ConfigurationSavedEvent e)
        {
            if (State is SaveConfiguration)
            {
                // After a save, the certificate is checked first and validation follows.
                // ConfigurationValidating has no Next, so success completes the run.
                SetState(new CertificateChecking(new ConfigurationValidating()));
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessConfigurationValidated(ConfigurationValidatedEvent e)
        {
            if (State is ConfigurationValidating cvalidating)
            {
                if (e.IsSuccess)
                {
                    // A null Next means the run was meant to end after validation, so Completed is
                    // used.
                    SetState(cvalidating.Next ?? new Completed());
                }
                else
                {
                    // A failed validation always goes back to the main menu, whatever Next was.
                    SetState(new AskWantEdit());
                }
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessCertificateStatus(CertificateStatusEvent e)
        {
            // Stores the credential even when it is null. AllowMenu is always true, so a missing
            // credential always leads to CertificateMenu instead of Next.
            if (State is CertificateChecking checking) {
                // process certificate status
                CredentialSet(e.Credential);
                if (checking.AllowMenu && Credential == null)
                {
                    SetState(new CertificateMenu());
                }
                else
                {
                    SetState(checking.Next);
                }
            }
            else {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessCertificateRequest(CertificateRequestEvent e) {
            if (State is CertificateChecking) {
                SetState(new CertificateMenu());
            }
            else {
                ReportUnhandledEvent(e);
            }
        }


        void ProcessCertificateCreated(CertificateCreatedEvent e) {
            if (State is CertificateRequesting)
            {
                // The certificate reference is stored as "certhash:" plus the credential's hash
                // string and saved. Certificate checking then runs again before validation.
                P.RepositoryCertificate = "certhash:" + e.Security.GetCertHashString();
                ParametersSaveWhenModified();
                SetState(new CertificateChecking(new ConfigurationValidating()));
            }
            else {
                ReportUnhandledEvent(e);
            }
        }

        void ProcessCertificateFailed(CertificateFailedEvent e) {
            if (State is CertificateRequesting) {
                // A failed CA request returns to the certificate menu so another choice can be
                // made, instead of failing the run.
                SetState(new CertificateMenu());
            }
            else {
                ReportUnhandledEvent(e);
            }
        }

        /// <summary>
        /// Continues with the state stored in the nested state. Next may be null, which SetState
        /// receives as is.
        /// </summary>
        void ProcessRevertFromNested(RevertFromNestedEvent e) {
            if (State is NestedState nstate) {
                SetState(nstate.Next);
            }
            else {
                ReportUnhandledEvent(e);
            }
        }

        void InputDone(StateBase next)
        {
            // Records the type, not the instance, so any later instance of the same state counts
            // as answered.
            InputCompleted.Add(next.GetType());
        }

        /// <summary>
        /// For example, once HostName and RepositoryDisplayName are recorded, this returns a new
        /// DatabaseCatalogName. It returns null once all eight types are recorded.
        /// </summary>
        StateBase? GetPendingInput()
        {
            StateBase? snext = null;

            foreach (var t in InputStateTypes)
            {
                if (!InputCompleted.Contains(t))
                {
                    snext = (StateBase) Activator.CreateInstance(t)!;
                    break;
                }
            }

            return snext;
        }

        /// <summary>
        /// Trims the reply and substitutes the default for an empty one. For example, "  " with
        /// default "db1" gives "db1", and with a null default gives null. A non-empty reply always
        /// replaces the default.
        /// </summary>
        string? AcceptArgument(InputLineEvent e, string? defval)
        {
            var text = e.Text.Trim();
            // if answer wasn't accepted, use default value if we have one
            text = text.Length == 0 ? defval : text;
            return text;
        }

        void AcceptCertificateMenu(InputLineEvent e)
        {
            Action? action = null;

            // The default is an empty string, so an empty reply lands in the default case and
            // requests a local certificate.
            switch(AcceptArgument(e, "").ToLower())
            {
                case "1":
                default:
                    action = CertificateRequestLocal;
                    break;
                    
                case "2":
                    action = CertificateRequestFromCA;
                    break;

                case "q":
                    SetState(new Cancelled());
                    break;

                case "m":
                    SetState(new AskWantEdit());
                    break;
            }

            if (action != null)
            {
                // The state is set before the task starts so that the CertificateCreated or
                // CertificateFailed event it posts finds CertificateRequesting.
                SetState(new CertificateRequesting());
                Task.Factory.StartNew(action);
            }
        }

        void AcceptHostName(InputLineEvent e)
        {
            var value = AcceptArgument(e, P.HostName);
            // An empty reply with no existing host name gives null here, which is treated as
            // rejected.
            value = ValidateRepositoryName(value);

            if (value != null)
            {
                P.HostName = value;
                InputDone(State!);
            }
            else
            {
                Warning("W4985-12: repository name was not accepted; qualified DNS hostname required.");
            }
            // Every Accept method ends here whether or not the value was taken. A rejected
            // parameter is still pending, so GetPendingInput returns it first and the same prompt
            // is shown again.
            DoTheNextThing();
        }

        void AcceptRepositoryDisplayName(InputLineEvent e)
        {
            // The default shown in the prompt is the existing display name or, failing that, the
            // host name.
            var value = AcceptArgument(e, P.RepositoryDisplayName ?? P.HostName);

            if (NameValidation.ValidateDisplayName(value))
            {
                P.RepositoryDisplayName = value;
                InputDone(State!);
            }
            else
            {
                Warning("W4993-12: repository display name was not accepted.");
            }
            DoTheNextThing();
        }

        void AcceptDatabaseCatalogName(InputLineEvent e)
        {
            var value = AcceptArgument(e, P.DatabaseCatalogName);

            if (NameValidation.ValidateIdentifier(value))
            {
                P.DatabaseCatalogName = value;
                InputDone(State!);
            }
            else
            {
                Warning("W4985-13: database catalog name must be an identifier.");
            }
            DoTheNextThing();
        }

        void AcceptRepositoryLocalIPAddress(InputLineEvent e)
        {
            // This parameter is optional: an empty reply with no default stores null and counts as
            // answered.
            var value = AcceptArgument(e, P.RepositoryLocalIPAddress);

            if (value != null) {
                if (IPAddress.TryParse(value, out var ip)) {
                    // The parsed address is stored in its ToString form, so accepted IPv4 or IPv6
                    // text is saved in the parser's normalized notation.
                    P.RepositoryLocalIPAddress = ip.ToString();
                    InputDone(State!);
                }
                else {
                    Warning("W4991-15: IP address malformed.");
                }
            }
            else {
                // this is optional, accept empty
                P.RepositoryLocalIPAddress = null;
                InputDone(State!);
            }
            DoTheNextThing();
        }

        void AcceptDataDirectory(InputLineEvent e)
        {
            var value = AcceptArgument(e, P.DataDirectory);

            if (value != null)
            {
                // A relative path is resolved against the process's current directory before it is
                // checked and created. The directory is created at prompt time, before the
                // configuration is saved.
                value = Path.GetFullPath(value);
                if (!Directory.Exists(value))
                {
                    Directory.CreateDirectory(value);
                    Trace(true, $"M4985-17: directory {value.Quote()} created.");
                }
                P.DataDirectory = value;
                InputDone(State!);
            }
            else
            {
                // empty answer
                if (P.DataDirectory == null)
                {
                    Warning(true, $"E4985-17: directory required.");
                }
            }
            DoTheNextThing();
        }

        void AcceptDatabaseProvider(InputLineEvent e)
        {
            var value = AcceptArgument(e, P.DatabaseProvider);

            // The stored names also match here, so an empty reply with an existing MSSQL or VDB
            // setting keeps it.
            switch (value)
            {
                case "1":
                case "MSSQL":
                    P.DatabaseProvider = "MSSQL";
                    InputDone(State!);
                    break;

                case "2":
                case "VDB":
                    P.DatabaseProvider = "VDB";
                    InputDone(State!);
                    break;

                default:
                    Warning("W4985-14: database provider selection invalid.");
                    break;

            }
            DoTheNextThing();
        }

        void AcceptVoucherCodeDefault(InputLineEvent e)
        {
            // text should remain empty if no unaccepted user input
            AcceptArgument(e, P.VoucherCodeDefault);

            if (!string.IsNullOrEmpty(e.Text)) {
                P.VoucherCodeDefault = e.Text;
            }
            else {
                // user may supply empty
                P.VoucherCodeDefault = null;
            }
            // Marked done on every reply, so this prompt is never repeated.
            InputDone(State!);
            DoTheNextThing();
        }

        void AcceptServiceName(InputLineEvent e)
        {
            // text should remain empty if no unaccepted user input
            AcceptArgument(e, P.ServiceName);

            if (!string.IsNullOrEmpty(e.Text)) {
                P.ServiceName = e.Text;
            }
            else {
                // user may supply empty
                P.ServiceName = null;
            }
            // Marked done on every reply. A non-null ServiceName later makes
            // CertificateRequestFromCA save the credential to the machine store.
            InputDone(State!);
            DoTheNextThing();
        }

        /// <summary>
        /// A missing certificate file is a normal outcome: it posts a null status, which leads to
        /// the certificate menu. Any other exception becomes an ErrorEvent and fails the run.
        /// </summary>
        void CertificateCheck()
        {
            try
            {
                var path = RepositoryCertificate;

                try
                {
                    var cred = HostCertificateLoader.OpenCredential(path);
                    Trace(Verbose, $"M4985-19: certificate {cred.UserName.Quote()} ({cred.GetCertHashString()}) found.");
                    QueueEvent(new CertificateStatusEvent(cred));
                }
                catch (FileNotFoundException)
                {
                    Warning($"W4985-21: certificate {path.Quote()} not found.");
                    QueueEvent(new CertificateStatusEvent(null));
                }
            }
            catch (Exception x)
            {
                QueueEvent(new ErrorEvent(x));
            }
        }



        void CertificateRequestFromCA()
        {
            PfxProtectionService protector = new();

            try {
                var req = new CUBERepositoryCertReq {
                    HostName = RepositoryName!
                };

                req.HostIPAddress = P.RepositoryLocalIPAddress ?? "0.0.0.0";
                req.HostPort = 4712;

                Trace(ShowCA, $"M4990-06: certificate request ...");
                var result = req.RequestCertificate().Result;
                Trace(ShowCA, $"M4990-06: certificate received, load credential ...");

                var cred = protector.OpenCredential(result);
                var useStore = new CredentialParameters();
                useStore.UseStore = true;
                // Uses the machine store only when a service name is configured, and the user
                // store otherwise.
                useStore.UseMachineStore = P.ServiceName != null;

                Trace(ShowCA, $"M4990-06: credential {cred.UserName.Quote()} save ...", useStore.ToDebugString(), cred.ToDebugString());
                protector.Save(cred, useStore);

                Trace(ShowCA, $"M4990-06: credential acquisition completed.");
                QueueEvent(new CertificateCreatedEvent(cred));
            }
            catch (Exception x)
            {
                x = x.PruneToSignificant();
                Trace(true, LogSeverity.error, $"M4990-07: credential acquisition failed:\n{x.ToSummaryString()}", x);
                QueueEvent(new CertificateFailedEvent(x));
            }
        }


        /// <summary>
        /// Unlike the CA path, a failure here posts an ErrorEvent wrapping the cause, so the
        /// machine moves to Failed instead of back to the menu.
        /// </summary>
        void CertificateRequestLocal()
        {
            try
            {
                var cred = HostCertificateLoader.CreateCredential(RepositoryName!, RepositoryLocation!);
                QueueEvent(new CertificateCreatedEvent(cred));
            }
            catch (Exception x)
            {
                var message = "E4985-22: certificate creation failed:";
                Trace(true, LogSeverity.error, message + "\n" + x.ToSummaryString(), x);
                QueueEvent(new ErrorEvent(new ApplicationException(message, x)));
            }
        }

        /// <summary>
        /// An async void method, so exceptions inside the try are logged and swallowed, and the
        /// process is stopped afterwards in either case. State changes do not come from here but
        /// from the process exit through DryRunExitedEvent.
        /// </summary>
        async void DryRunStart(int action)
        {
            try {
                DryRunner.Start();

                if (action == 1) {
                    Trace(ShowManifest, $"M4993-23: validating repository manifest ...");
                    await new RepositoryManifestPublisher().WithConfigurator(this).Execute();

                    // The voucher step runs only when a default voucher code was configured.
                    if (P.VoucherCodeDefault != null) {
                        Trace(ShowManifest, $"M4993-23: install default voucher ...");
                        await new VoucherCodeConfigurator().WithConfigurator(this).Execute();
                    }
                }
            }
            catch (Exception x) {
                Trace(true, LogSeverity.error, $"E4993-21: dry-run error:\n{x.ToSummaryString()}", x);
            }

            await DryRunner.Stop();
        }

        /// <summary>
        /// Starts the dry-run process and makes up to three connection attempts. On success it
        /// publishes any missing manifests, then lists repositories with the "lr -p" shell command.
        /// The finally block always sends "exit", waits one second, and terminates the process.
        /// </summary>
        async void DryRunStart001()
        {
            DryRunner.Start();

            try
            {
                // Connect to the repository

                var repository = RepositoryManager.Lookup(RepositoryLocation!);

                // Three attempts at most. The loop variable is unused.
                foreach (var _ in Enumerable.Range(1,3)) {
                    var sconnect = new RepositoryConnectInstruction();

                    sconnect.Repositories.Add(repository);

                    // connect to the repository
                    using (var ic = Shell.CreateInstructionContext()) {
                        Trace(ShowManifest, $"M4993-20: connecting to {RepositoryLocation.Quote()} ...");
                        await sconnect.ExecuteAsync(ic);

                        // List connected repositories
                        var status = sconnect.Status.First();
                        Trace(true, "R4993-15: connect result:", status.ToDebugString());

                        if (status.IsConnected) {
                            await DryRunManifestPublication(ic, status, repository);
                            break;
                        }
                    }

                    // Reached only after a failed connection, because a successful one breaks out
                    // first, so attempts are spaced one second apart.
                    await Task.Delay(1000);
                }

                var sopr = new ShellCommandParameters();
                sopr.CommandText = "lr -p";
                await Shell.ExecuteAsync(sopr);
            }
            catch (Exception x) {
                Trace(true, LogSeverity.error, $"E4993-21: DryRun error:\n{x.ToSummaryString()}", x);
            }
            finally
            {
                DryRunner.SendCommand("exit");
                await Task.Delay(1000);
                Trace(true, $"M4993-16: kill dryrun ...");
                DryRunner.Terminate();
            }
        }


        /// <summary>
        /// Publishes the user manifest, then the repository manifest, only when the session reports
        /// none. It throws unless the session's general access is exactly "Owner".
        /// </summary>
        async Task DryRunManifestPublication(IInstructionContextHolder ic, RepositorySessionStatus status, IRepositoryLocator repository)
        {
            if (!status.IsManifestAvailable)
            {
                Trace(ShowManifest, "M4993-20: repository manifest unavailable, try install ...");
                if (status.GeneralAccess != "Owner") {
                    throw new ApplicationException("E4993-19: repository owner access required.");
                }

                // publish user manifest
                var cmd1 = new PublishInstruction().WithRepository(repository, false);
                cmd1.Kind = DORLERIA.Manifest.ManifestKind.UserManifest;
                cmd1.DisplayName = P.RepositoryDisplayName;
                cmd1.Description = P.RepositoryDescription;
                Trace(ShowManifest, $"M4993-20: publish user manifest ...");
                await cmd1.ExecuteAsync(ic);

                // publish repository manifest
                var cmd2 = new PublishInstruction().WithRepository(repository, false);
                cmd2.Kind = DORLERIA.Manifest.ManifestKind.RepositoryManifest;
                cmd2.DisplayName = P.RepositoryDisplayName;
                cmd2.Description = P.RepositoryDescription;
                Trace(ShowManifest, $"M4993-20: publish repository manifest ...");
                await cmd2.ExecuteAsync(ic);
            }
            else
            {
                Trace(ShowManifest, "M4993-20: repository manifest is available.");
            }
        }

        /// <summary>
        /// Called on the process's exit notification, not on the state machine's own flow, so the
        /// exit is only queued as an event here.
        /// </summary>
        void OnDryRunExited(object? sender, EventArgs e)
        {
            QueueEvent(new DryRunExitedEvent());
        }

        void ProcessDryRunExited(DryRunExitedEvent e)
        {
            if (State is DryRun)
            {
                SetState(new AskWantEdit());
            }
            else if (State is ManifestInstall m)
            {
                // A ManifestInstall entered from the menu carries that menu as Next, so the run
                // returns there.
                SetState(m.Next ?? new AskWantEdit());
            }
            else
            {
                ReportUnhandledEvent(e);
            }
        }


        /// <summary>
        /// Returns the text unchanged when it passes host-name validation, and null otherwise.
        /// </summary>
        string? ValidateRepositoryName (string text)
        {
            return NameValidation.ValidateHostName(text) ? text: null;
        }

        /// <summary>
        /// Passes briefly through Validation, then enters the first unanswered parameter state.
        /// When every entry of InputStateTypes has been answered, it enters SaveConfiguration,
        /// which writes the configuration.
        /// </summary>
        void DoTheNextThing()       // aka what's next?
        {
            // complete current parameter, follow link:
            var snext = State;
            // another what's-next state?
            SetState(new Validation());

            var pending = GetPendingInput();
            if (pending is InputState psi)
            {
                // We have user interface states, use them before continuing:
                pending = psi;
            }
            else if (pending == null)
            {
                // We have ran out of user interface states, proceed to next step to do:
                pending = new SaveConfiguration();
            }

            SetState(pending);
        }


        /// <summary>
        /// The base of all non-terminal states. ProcessStart parks start events only while the
        /// current state derives from this.
        /// </summary>
        abstract class Running : StateBase
        {
            protected Running() {
            }
        }

        abstract class InputState : Running
        {
            protected InputState()
            {
            }
        }

        /// <summary>
        /// Next is where the flow continues after the nested step, through ProcessRevertFromNested
        /// or the success paths of validation and certificate checking.
        /// </summary>
        abstract class NestedState : Running
        {
            public StateBase? Next { get; }

            protected NestedState(StateBase? next)
            {
                Next = next;
            }
        }

        class Detection : Running
        {
            public Detection()
            {
            }
        }

        class Validation : Running
        {
            public Validation()
            {
            }
        }

        class ShouldInput : Running
        {
            /// <summary>
            /// Holds the parameter state being offered for change. ReadParameter uses its type name
            /// to read the current value.
            /// </summary>
            public StateBase? Next;

            public bool KeepByDefault => true;

            public ShouldInput(StateBase? next)
            {
                Next = next;
            }
        }

        /// <summary>
        /// Parameter state type names double as member names on P for ReadParameter, so renaming
        /// one breaks that lookup.
        /// </summary>
        class HostName : InputState
        {
        }

        class RepositoryDisplayName : InputState
        {
        }

        class DatabaseCatalogName : InputState
        {
        }

        class DatabaseProvider : InputState
        {
        }

        class DataDirectory : InputState
        {
        }

        class VoucherCodeDefault : InputState
        {
        }

        class ServerCertificate : InputState
        {
        }

        class RepositoryLocalIPAddress : InputState
        {
        }

        class ServiceName : InputState
        {
        }

        class AskWantEdit : InputState
        {
        }

        class SaveConfiguration : Running
        {
        }

        class CertificateMenu : InputState
        {
        }

        class CertificateRequesting : Running
        {
        }

        class CertificateChecking : NestedState
        {
            /// <summary>
            /// A constant, so a missing certificate always leads to the certificate menu.
            /// </summary>
            public bool AllowMenu => true;

            public CertificateChecking(StateBase? next) : base(next) {                
            }
        }

        class ConfigurationValidating : NestedState
        {
            /// <summary>
            /// With no Next, a successful validation ends in Completed.
            /// </summary>
            public ConfigurationValidating(StateBase? next = null) : base(next) {
            }
        }

        class ConfigurationPrint : NestedState
        {
            public ConfigurationPrint(StateBase next) : base(next) {
            }
        }

        class ManifestInstall : NestedState
        {
            public ManifestInstall(StateBase next) : base(next) {
            }
        }

        class DryRun : Running
        {
            public DryRun()
            {
            }
        }

        /// <summary>
        /// Completed, Cancelled and Failed do not derive from Running, so a Start arriving in these
        /// states completes at once.
        /// </summary>
        class Completed : StateBase
        {
            public Completed()
            {
            }
        }

        class Cancelled : StateBase
        {
            public Cancelled()
            {
            }
        }

        class Failed : StateBase
        {
            public Exception Error { get; }

            public Failed(Exception error)
            {
                Error = error;
            }
        }

        class InputLineEvent : EventBase
        {
            public string Text { get; }
            public bool WasCancelled { get; }

            public InputLineEvent(string? text, bool cancelled)
            {
                // Text is never null, so handlers can call Trim, Equals and ToLower on it
                // directly.
                Text = text ?? "";
                WasCancelled = cancelled;
            }
        }

        class CertificateStatusEvent : EventBase
        {
            /// <summary>
            /// Null means no certificate was found.
            /// </summary>
            public ISecurityContext? Credential { get; }

            public CertificateStatusEvent (ISecurityContext? security)
            {
                Credential = security;
            }
        }

        class CertificateRequestEvent : EventBase
        {
        }

        class CertificateCreatedEvent : EventBase
        {
            public ISecurityContext Security { get; }

            public CertificateCreatedEvent(ISecurityContext security)
            {
                // A created certificate event must always carry a credential, because
                // ProcessCertificateCreated reads its hash.
                Security = security ?? throw new ArgumentNullException((nameof(security)));
            }
        }

        class CertificateFailedEvent : EventBase
        {
            public Exception Error { get; }

            public CertificateFailedEvent(Exception ex)
            {
                Error = ex;
            }
        }

        class DryRunExitedEvent : EventBase
        {
            public DryRunExitedEvent()
            {
            }
        }

    }
}
