/*
 * Runs an interactive console configurator as an event-driven state machine, in which each state
 * class either does work when entered or prompts for input. Every transition happens inside the
 * event handlers registered in the constructor. Start queues a StartEvent whose task stays pending
 * until a conclusive state is reached. Entry goes through Preparation and an assessment whose
 * result picks a main menu. Menus and parameter prompts turn typed input into the next state, and
 * an editing pass walks a fixed chain of prompts ending in a printed summary, the Review menu and
 * a save. Longer operations run as actions inside ActionRunning, which returns to a stored
 * previous or next state, and all parameters are read and written on the shared P object.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DRATAVEL.Configuration;
using DRATAVEL.Setup.Abstract;
using DRATAVEL.Setup.Actions;
using DRATAVEL.Setup.Data;
using Common.Shell;
using Common.Stateful;

namespace DRATAVEL.Setup
{
    /// <summary>
    /// Every Assess method signals rejection by leaving next null. ProcessInput then re-enters the
    /// same input state, which repeats its prompt, so a warning followed by a null next state means
    /// the user is asked again.
    /// </summary>
    class CUBE5003Configurator : DRATAVEL.Setup.Abstract.ConfiguratorBase
    {
        /// <summary>
        /// Holds the protocols whose prompt steps were completed in the current editing pass. It is
        /// cleared when the communication model is accepted and filled by GetNextState.
        /// GetNextCommunicationSetup reads it to decide which protocol steps are still due.
        /// </summary>
        private HashSet<string> _wasprotocolconfigured = new HashSet<string>();
        /// <summary>
        /// Holds Start events that arrived while the machine was in an intermediate state. They
        /// stay incomplete until ConclusiveEnter detaches them and completes them with the
        /// conclusive state's error.
        /// </summary>
        private readonly WaitableEventQueue<WaitableEvent> _conclusionwaiters;

        /// <summary>
        /// Marks states after which the machine keeps running. ProcessStart queues start requests
        /// only while the state derives from this type, and ProcessAssessment accepts results only
        /// then.
        /// </summary>
        class IntermediateState : StatefulObject.StateBase
        {
        }
        //----
        class ConclusiveState : StatefulObject.StateBase
        {
            /// <summary>
            /// Returns null for Ready and Cancelled, so waiting Start tasks complete without error;
            /// Failed overrides it to pass its exception on.
            /// </summary>
            public virtual Exception Error { get { return null; } }
        }
        //----
        abstract class InputState : IntermediateState
        {
            public virtual string GetHeader()
            {
                return null;
            }

            public virtual string GetDescription()
            {
                return null;
            }

            /// <summary>
            /// Null means no option lines; InputStateEnter applies ?. before ToArray, so returning
            /// null here is allowed.
            /// </summary>
            public virtual IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                return null;
            }

            /// <summary>
            /// Fallback prompt showing the runtime class name, used only by input states that
            /// override neither this method nor a more specific label.
            /// </summary>
            public virtual string GetLabel(IConfiguratorToAction cc)
            {
                return "Parameter [" + GetType().Name + "]";
            }

            /// <summary>
            /// Turns an input event into the next state and returns true exactly when next is
            /// non-null, in which case ProcessInput switches to it; otherwise the same state
            /// prompts again.
            /// </summary>
            public abstract bool Assess(CUBE5003Configurator cc, InputEvent e, out StatefulObject.StateBase next);
        }
        //----
        abstract class MenuInputState : InputState
        {
            public virtual string Header { get { return null; } }

            /// <summary>
            /// Empty by default; subclasses override either this property or GetOptions itself.
            /// </summary>
            public virtual IEnumerable<string> Options { get { yield break; } }

            /// <summary>
            /// This value replaces blank input before normalising, so a default of "Q" makes a
            /// plain Enter behave like typing q.
            /// </summary>
            public virtual string DefaultOption { get { return ""; } }

            public override string GetHeader()
            {
                return this.Header;
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // For example, a DefaultOption of "Q" yields "Choice [Q] > ", and an empty one
                // yields "Choice > ".
                var defaultname = this.DefaultOption;
                var defaultfield = string.IsNullOrEmpty(defaultname) ? "" : " [" + defaultname + "]";
                return "Choice" + defaultfield + " > ";
            }

            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                return this.Options;
            }

            protected abstract void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next);

            public override bool Assess(CUBE5003Configurator cc, InputEvent e, out StatefulObject.StateBase next)
            {
                // A cancelled menu prompt leaves the menu for a fresh Assessment, which detects
                // the configuration again and picks the main menu anew.
                if (e.WasCancelled == true)
                {
                    next = new Assessment();
                }
                else
                {
                    var argument = e.Text;
                    // Blank input falls back to DefaultOption. If that is also blank, the argument
                    // becomes null; otherwise it is trimmed and lower-cased, so "  Y " and "y"
                    // both match the lower-case labels of the switch statements.
                    argument = string.IsNullOrWhiteSpace(argument) ? this.DefaultOption : argument;
                    argument = string.IsNullOrWhiteSpace(argument) ? null : argument.Trim().ToLower();
                    this.Assess(cc, argument, out next);
                }
                return next != null;
            }
        }
        //----
        abstract class PropertyInputState : InputState
        {
            /// <summary>
            /// Looks up the data member named by PropertyName on the parameters type. GetLabel and
            /// blank-input handling read the current value through it, so PropertyName must name a
            /// member of that type.
            /// </summary>
            public FieldOrPropertyMember Member { get { return typeof(CUBEConfigurationParameters).GetDataMember(this.PropertyName); } }

            public abstract string PropertyName { get; }

            public virtual string Label { get { return "[" + this.PropertyName + "]"; } }

            public virtual string Header { get { return null; } }

            /// <summary>
            /// Only GetLabel reads this value. When the parameter holds nothing, blank input still
            /// reaches Assess as null, not as this default.
            /// </summary>
            public virtual string DefaultValue { get { return null; } }

            public override string GetHeader()
            {
                return this.Header;
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // For example, a stored value "repo.example" gives "[repo.example] > ". With
                // nothing stored and no DefaultValue, the label is just " > ".
                var current = this.Member.GetValue(cc.P) as string;
                current = current ?? this.DefaultValue;
                return (current != null ? "[" + current + "]" : "") + " > ";
            }

            //----
            public override bool Assess(CUBE5003Configurator cc, InputEvent e, out StatefulObject.StateBase next)
            {
                // Cancelling a parameter prompt leaves the editing chain for a new Assessment
                // without passing through the Review or Saving states.
                if (e.WasCancelled == true)
                {
                    next = new Assessment();
                }
                else
                {
                    var argument = e.Text;
                    // Parameter input is trimmed but not lower-cased, unlike menu input, so text
                    // comparisons in these states are case-sensitive. Blank input is then replaced
                    // by the stored value, so Enter keeps the current setting and null reaches
                    // Assess only when nothing is stored; states that allow clearing a value use
                    // "-" for it.
                    argument = string.IsNullOrWhiteSpace(argument) ? null : argument.Trim();
                    argument = argument ?? this.Member.GetValue(cc.P) as string; // same as before
                    Assess(cc, argument, out next);
                }
                return next != null;
            }

            protected abstract void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next);
        }
        //----
        class Preparation : IntermediateState
        {

        }

        //----
        class Assessment : IntermediateState
        {
            /// <summary>
            /// Set by the Check Configuration menu choice. ProcessAssessment prints the full status
            /// when this is true or when Verbose is set.
            /// </summary>
            public bool ShowResult = false;

            public Assessment(bool showresult = false)
            {
                this.ShowResult = showresult;
            }
        }

        //----
        class Review : MenuInputState
        {
            public override string GetHeader()
            {
                return "M5004-03: Review Configuration";
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "[Y] > ";
            }

            public override IEnumerable<string> Options
            {
                get
                {
                    yield return "Y) Save Configuration";
                    yield return "N) Discard Changes";
                }
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // DefaultOption is empty, so blank input arrives as null and saves, matching the
                // "[Y]" label. "n" returns to Assessment without ConfigurationWrite being called.
                switch (argument)
                {
                    case "y":
                    case null:
                        next = new Saving();
                        break;
                    case "n":
                        next = new Assessment();
                        break;
                    default:
                        next = null;
                        break;
                }
            }
        } // -------

        //----
        class ConfigurationPrinting : IntermediateState
        {

        }

        //----
        class Saving : IntermediateState
        {

        }

        //----
        class ActionRunning : IntermediateState
        {
            public ConfiguratorAction Action { get; }
            /// <summary>
            /// ProcessActionComplete re-enters this state when the action fails.
            /// </summary>
            public StatefulObject.StateBase Previous { get; }
            /// <summary>
            /// ProcessActionComplete enters this state when the action succeeds.
            /// </summary>
            public StatefulObject.StateBase Next { get; }

            /// <summary>
            /// Without a next state, the action returns to previous on success too; the credential
            /// export relies on this to land back in the certificate menu either way.
            /// </summary>
            public ActionRunning(StatefulObject.StateBase previous, ConfiguratorAction action, StatefulObject.StateBase next = null)
            {
                // previous is required because ProcessActionComplete enters it on failure and, by
                // default, on success.
                this.Previous = previous ?? throw new ArgumentNullException("previous");
                this.Action = action;
                this.Next = next ?? previous;
            }
        }

        //----
        class ConfigurationNotPresent : MenuInputState
        {
            public override string GetHeader()
            {
                return "M5003-29: Configuration Unavailable";
            }

            /// <summary>
            /// Through this default, blank input becomes "q", so Enter quits rather than starting
            /// setup.
            /// </summary>
            public override string DefaultOption
            {
                get
                {
                    return "Q";
                }
            }

            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                return new[]
                {
                    "1) Setup Configuration",
                    "",
                    "Q) Quit",
                };
            }

            /// <summary>
            /// Option 1 starts the parameter chain at HostName. q ends the machine in Cancelled,
            /// which completes waiting Start tasks without error.
            /// </summary>
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                switch (argument)
                {
                    case "1": // Setup Configuration
                    case null:
                        next = new HostName();
                        break;
                    case "q": // Quit
                        next = new Cancelled();
                        break;
                    default:
                        cc.Warning("W5004-25: option not supported.");
                        next = null;
                        break;
                }
            }
        }

        //----
        class ConfigurationExists : MenuInputState
        {
            public override string Header
            {
                get { return "M5003-28: Configuration Exists"; }
            }

            /// <summary>
            /// The "[Q]" label matches how blank input is handled: DefaultOption is empty, so it
            /// arrives as null and is treated like q.
            /// </summary>
            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "Choice [Q] > ";
            }

            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                var options = new List<string>();
                options.Add("1) View Configuration");
                options.Add("2) Edit Configuration");
                options.Add("3) Check Configuration");
                options.Add("4) Platform Information");
                options.Add("5) Connection Check");
                options.Add("");
                options.Add("C) Certificate Configuration");
                options.Add("S) Service Configuration");
                // Manifest and public access entries are listed only when the last assessment
                // found a working connection, yet Assess accepts m, n and p in any case.
                if (cc.Status.IsConnectionWorking == true)
                {
                    options.Add("");
                    options.Add("M) Manifest Publication");
                    options.Add("N) Force Manifest Publication");
                }
                if (cc.Status.IsConnectionWorking == true)
                {
                    options.Add("");
                    options.Add("P) Public Access Configuration");
                }
                options.Add("");
                options.Add("Q) Quit without changes");
                return options.ToArray();
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                switch (argument)
                {
                    case "1": // View Configuration
                        {
                            // Options 1, 3 and 4 print information and then move to a new
                            // Assessment, so the main menu is recomputed and shown again; only
                            // option 3 asks for the detailed status print.
                            cc.ConfigurationSummary();
                            next = new Assessment();
                            break;
                        }
                    case "2": // Edit Configuration
                        {
                            cc.ConsoleHelper.PrintBox("To abort parameter input, press CTRL-C.", "Configuration Editing", LogSeverity.highlight);
                            next = new HostName();
                            break;
                        }
                    case "3": // Check Configuration
                        {
                            cc.ConfigurationValidate();
                            next = new Assessment(true);
                            break;
                        }
                    case "4": // Platform Information
                        {
                            cc.PlatformSummary();
                            next = new Assessment();
                            break;
                        }
                    case "5": // Connection Test
                        {
                            // Blocks this handler until the connection check finishes, then
                            // re-prompts the same menu because next is null.
                            cc.RepositoryConnect(true).Wait();
                            next = null;
                            break;
                        }
                    case "c":
                        {
                            // Certificate Configuration
                            next = new CertificateMenu();
                            break;
                        }
                    case "s":
                        // Service Configuration
                        {
                            next = new ServiceMenu();
                            break;
                        }
                    // r is accepted here although GetOptions never lists it; it runs service
                    // removal and then assesses again.
                    case "r":
                        {
                            next = new ActionRunning(this, new ServiceRemoval(), new Assessment());
                            break;
                        }
                    case "m":
                        {
                            // Actions started from this menu re-enter this same menu instance if
                            // they fail and go to a new Assessment if they succeed.
                            next = new ActionRunning(this, new RepositoryManifestPublication(), new Assessment());
                            break;
                        }
                    case "n":
                        {
                            // Same action as m, with ForcePublication set.
                            next = new ActionRunning(this, new RepositoryManifestPublication() { ForcePublication = true }, new Assessment());
                            break;
                        }
                    case "p":
                        {
                            next = new PublicAccessMenu();
                            break;
                        }
                    case "q": // Quit Configuration
                    case "x":
                    case null:
                        {
                            next = new Cancelled();
                            break;
                        }
                    default:
                        {
                            cc.Warning("W5003-29: choice was not accepted.");
                            next = null;
                            break;
                        }
                }
            }
        }
        //----
        class HostName : PropertyInputState
        {
            public override string PropertyName { get { return "HostName"; } }
            public override string Label { get { return "Host Name"; } }
            public override string Header { get { return "U4734-12: Repository DNS Network Name"; } }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // HostName is the first prompt of the editing chain from both main menus; an
                // accepted name leads to the display name prompt.
                next = null;
                if (NameValidation.ValidateHostName(argument))
                {
                    cc.P.HostName = argument;
                    next = new RepositoryDisplayName();
                }
                else
                {
                    cc.Warning("E5003-30: argument not accepted, qualified DNS required.");
                }
            }
        }

        //----
        class RepositoryDisplayName : PropertyInputState
        {
            public override string PropertyName { get { return "RepositoryDisplayName"; } }
            public override string Label { get { return "Display Name"; } }
            public override string Header { get { return "U4993-11: Repository Display Name"; } }

            public override string GetDescription()
            {
                return "The display-name will be used to present the repository to users.";
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // A display name that fails ValidateDisplayName warns and re-prompts; an accepted
                // one continues to the data directory.
                if (NameValidation.ValidateDisplayName(argument))
                {
                    cc.P.RepositoryDisplayName = argument;
                    next = new DataDirectory();
                }
                else
                {
                    cc.Warning("W4993-12: repository display name was not accepted.");
                    next = null;
                }
            }
        }

        //----
        class DataDirectory : PropertyInputState
        {
            public override string Header { get { return "U4734-09: Data Directory"; } }

            public override string PropertyName { get { return "DataDirectory"; } }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // argument is null only when the input was blank and no directory is stored yet.
                if (argument != null)
                {
                    // A relative path is resolved against the process's current directory, and a
                    // missing directory is created at once, before the configuration is saved. An
                    // exception from either call leaves Assess, and ProcessInput turns it into an
                    // ErrorEvent.
                    argument = Path.GetFullPath(argument);
                    if (Directory.Exists(argument) != true)
                    {
                        Directory.CreateDirectory(argument);
                        cc.Trace(true, "M4985-17: directory " + argument.Quote() + " created.");
                    }
                    cc.P.DataDirectory = argument;
                    next = new DatabaseProvider();
                }
                else
                {
                    cc.Warning(true, "E4985-17: data directory required.");
                    next = null;
                }
            }
        }
        //----
        class DatabaseProvider : MenuInputState
        {
            public override string Header { get { return "U4831-10: Database Provider"; } }

            public override IEnumerable<string> Options
            {
                get
                {
                    return new[]
                    {
                        " 1) Built-In Database Library (VDB)",
                        " 2) Microsoft SQL Server      (MSSQL)",
                    };
                }
            }

            /// <summary>
            /// Shows the stored provider rather than a DefaultOption, because blank input is
            /// handled by the null case in Assess.
            /// </summary>
            public override string GetLabel(IConfiguratorToAction cc)
            {
                var current = cc.P.DatabaseProvider;
                if (current == null)
                {
                    return " > ";
                }
                return "[" + current + "] > ";
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // The number and the lower-cased short name both select a provider, and the stored
                // value is upper-case: " 2 " and "MSSQL" both store "MSSQL". Blank input keeps the
                // stored provider, or silently re-prompts if none is stored.
                switch (argument)
                {
                    case "1":
                    case "vdb":
                        cc.P.DatabaseProvider = "VDB";
                        next = new P_DatabaseCatalogName();
                        break;
                    case "2":
                    case "mssql":
                        cc.P.DatabaseProvider = "MSSQL";
                        next = new P_DatabaseCatalogName();
                        break;
                    case null:
                        if (cc.P.DatabaseProvider != null)
                        {
                            next = new P_DatabaseCatalogName();
                        }
                        else
                        {
                            next = null;
                        }
                        break;
                    default:
                        cc.Warning("W4985-14: database provider selection invalid.");
                        next = null;
                        break;
                }
            }
        }

        //----
        class P_DatabaseCatalogName : PropertyInputState
        {
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.DatabaseCatalogName); } }
            public override string Header { get { return "U4737-11: Database Catalog Name"; } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // The default is the upper-cased CommonName, and the prompt shows it whenever no
                // catalog name is stored.
                var defaultname = GetDefaultName(cc);
                return "[" + (cc.P.DatabaseCatalogName ?? defaultname) + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Blank input with nothing stored takes that default, so the bracketed value in
                // the prompt is what gets validated.
                argument = argument ?? GetDefaultName(cc);
                if (NameValidation.ValidateIdentifier(argument) == true)
                {
                    cc.P.DatabaseCatalogName = argument;
                    // Here cc.State is this prompt, so the follower comes from the GetNextState
                    // table, which leads to the backup file name.
                    next = cc.GetNextState(cc.State);
                }
                else
                {
                    cc.Warning("W4985-13: database catalog name must be an identifier.");
                    next = null;
                }
            }

            private string GetDefaultName(IConfiguratorToAction cc)
            {
                return cc.CommonName.ToUpper();
            }
        }

        //----
        class P_DatabaseBackupFileName : PropertyInputState
        {
            public override string Header { get { return "R4724-01: Database Backup File"; } }
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.DatabaseBackupFileName); } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // For example, a CommonName of "repo" gives the default file name "REPO.bup".
                var defaultname = GetDefaultFileName(cc);
                return "[" + (cc.P.DatabaseBackupFileName ?? defaultname) + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                argument = argument ?? GetDefaultFileName(cc);
                if (NameValidation.ValidateFileName(argument) == true)
                {
                    cc.P.DatabaseBackupFileName = argument;
                    next = cc.GetNextState(cc.State);
                }
                else
                {
                    cc.Warning("W4985-13: database backup file name invalid.");
                    next = null;
                }
            }

            //----
            private string GetDefaultFileName(IConfiguratorToAction cc)
            {
                return cc.CommonName.ToUpper() + ".bup";
            }
        }

        //----
        class P_CommunicationModel : MenuInputState
        {
            public override string Header { get { return "R5264-22: Communication Model"; } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // Shows the stored protocol list, for example "[https crrp] > ".
                var current = cc.P.Protocols;
                if (current == null)
                {
                    return " > ";
                }
                return "[" + current + "] > ";
            }

            public override IEnumerable<string> Options
            {
                get
                {
                    return new[]
                    {
                        " 1) Web Server using HTTPS",
                        " 2) Network Relay using CRRP",
                        " 3) Support HTTPS and CRRP",
                    };
                }
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Each choice stores a space-separated protocol list that IsProtocolSupported
                // later searches. Blank input keeps the stored list, or warns when nothing is
                // stored yet.
                switch (argument)
                {
                    case "1":
                        {
                            cc.P.Protocols = "https";
                            next = cc.GetNextState(this);
                            break;
                        }
                    case "2":
                        {
                            cc.P.Protocols = "crrp";
                            next = cc.GetNextState(this);
                            break;
                        }
                    case "3":
                        {
                            cc.P.Protocols = "https crrp";
                            next = cc.GetNextState(this);
                            break;
                        }
                    case null:
                        {
                            if (cc.P.Protocols != null)
                            {
                                next = cc.GetNextState(this);
                            }
                            else
                            {
                                cc.Warning("E5264-24: selection required.");
                                next = null;
                            }
                            break;
                        }
                    default:
                        {
                            cc.Warning("E5264-23: selection not accepted.");
                            next = null;
                            break;
                        }
                }
            }
        }

        //----
        class P_RepositoryLocalIPAddress : PropertyInputState
        {
            public override string Header { get { return "U4735-14: CUBE Repository Local IP Address"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.RepositoryLocalIPAddress); } }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // "-", or blank input with nothing stored, clears the address and still continues
                // to the port prompt.
                if (argument != null && "-" != argument)
                {
                    IPAddress address;
                    if (IPAddress.TryParse(argument, out address) == true)
                    {
                        // The parsed address is stored in canonical form, so "0:0:0:0:0:0:0:1" is
                        // saved as "::1".
                        cc.P.RepositoryLocalIPAddress = address.ToString();
                        next = new P_RepositoryLocalHttpPort();
                    }
                    else
                    {
                        cc.Warning("W4991-15: IP address malformed.");
                        next = null;
                    }
                }
                else
                {
                    cc.P.RepositoryLocalIPAddress = null;
                    next = new P_RepositoryLocalHttpPort();
                }

            }
        }

        //----
        class P_RepositoryLocalHttpPort : PropertyInputState
        {
            public override string Header { get { return "U4735-14: CUBE Repository Local HTTP Listener Port"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.RepositoryLocalHttpPort); } }

            public override string DefaultValue
            {
                get
                {
                    return "4712";
                }
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // "-", or blank input with nothing stored, clears the port even though the prompt
                // shows 4712.
                if (argument != null && "-" != argument)
                {
                    int port;
                    // Accepts 1 to 65535, so "0" and "65536" are rejected. The number is stored
                    // re-formatted, so "08080" becomes "8080".
                    if (Int32.TryParse(argument, out port) == true && 0 < port && port <= UInt16.MaxValue)
                    {
                        cc.P.RepositoryLocalHttpPort = port.ToString();
                        // Continuing through GetNextState marks https as configured before the
                        // next communication step is chosen.
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Error("W5004-01: invalid TCP port specification.");
                        next = null;
                    }
                }
                else
                {
                    cc.P.RepositoryLocalHttpPort = null;
                    next = cc.GetNextState(this);
                }
            }
        }

        //----
        class P_RelayEndpoints : PropertyInputState
        {
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.CubeNetRelayEndpoints); } }

            public override string Header { get { return "U5170-02: CUBE Network Relay Endpoints"; } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // No default is supplied, so with nothing stored the label is "[] > ".
                return "[" + cc.P.CubeNetRelayEndpoints + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Any non-blank text is stored as given; no format is checked here.
                if (argument != null)
                {
                    cc.P.CubeNetRelayEndpoints = argument;
                    // GetNextState marks crrp as configured before it picks the next communication
                    // step.
                    next = cc.GetNextState(this);
                }
                else
                {
                    if (cc.P.CubeNetRelayEndpoints != null)
                    {
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Warning("W5264-25: endpoint required.");
                        next = null;
                    }
                }
            }
        }

        //----
        public static string ManifestCatalogDefault { get { return "cube:people.catalog.example"; } }

        class P_ManifestCatalog : PropertyInputState
        {
            public override string Header { get { return "U5264-12: Manifest Catalog Publication"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.ManifestCatalog); } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                // The prompt shows the stored catalog, or ManifestCatalogDefault when none is
                // stored.
                return "[" + (cc.P.ManifestCatalog ?? CUBE5003Configurator.ManifestCatalogDefault) + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                if (argument != null)
                {
                    cc.P.ManifestCatalog = argument;
                    next = cc.GetNextState(this);
                }
                else
                {
                    // Blank input with nothing stored commits the default rather than leaving the
                    // catalog empty.
                    if (cc.P.ManifestCatalog == null)
                    {
                        cc.P.ManifestCatalog = ManifestCatalogDefault;
                    }
                    next = cc.GetNextState(this);
                }
            }
        }

        //----
        class P_ServiceName : PropertyInputState
        {
            public override string Header { get { return "U4980-03: Service Name"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.ServiceName); } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                var defaultname = GetDefaultName(cc);
                return "[" + (cc.P.ServiceName ?? defaultname) + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Blank input with no stored name takes the upper-cased CommonName, so only "-"
                // can clear the service name.
                argument = argument ?? GetDefaultName(cc);
                if (argument != null && "-" != argument)
                {
                    // Allows 1 to 256 printable ASCII characters, spaces included, but no slash or
                    // backslash: "CUBE Repo" passes and "cube/repo" fails.
                    bool matched = Regex.IsMatch(argument, @"^(?!.*[\\/])[\x20-\x7E]{1,256}$");
                    if (matched == true)
                    {
                        cc.P.ServiceName = argument;
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Error("E5004-02: service-name malformed.");
                        next = null;
                    }
                }
                else
                {
                    cc.P.ServiceName = null;
                    next = cc.GetNextState(this);
                }
            }

            private string GetDefaultName(IConfiguratorToAction cc)
            {
                return cc.CommonName.ToUpper();
            }
        }

        //----
        class P_ServiceDisplayName : PropertyInputState
        {
            public override string Header { get { return "R5157-03: Service Display Name"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.ServiceDisplayName); } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                var defaultname = GetDefaultName(cc);
                // The bracketed value comes from the configurator's ServiceDisplayName, while
                // Assess stores into P.ServiceDisplayName.
                return "[" + (cc.ServiceDisplayName ?? defaultname) + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                argument = argument ?? GetDefaultName(cc);
                if (argument != null && "-" != argument)
                {
                    // Same character rule as the service name. A blank entry with nothing stored
                    // takes the generated default, and only "-" clears the value.
                    bool matched = Regex.IsMatch(argument, @"^(?!.*[\\/])[\x20-\x7E]{1,256}$");
                    if (matched == true)
                    {
                        cc.P.ServiceDisplayName = argument;
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Error("E5004-02: service-name malformed.");
                        next = null;
                    }
                }
                else
                {
                    cc.P.ServiceDisplayName = null;
                    next = cc.GetNextState(this);
                }
            }

            private string GetDefaultName(IConfiguratorToAction cc)
            {
                // For example, a CommonName of "repo" gives "CUBE Repository Host REPO".
                return "CUBE Repository Host " + cc.CommonName.ToUpper();
            }
        }

        //----
        class P_ManagementDomain : PropertyInputState
        {
            public override string Header { get { return "R5182-06: Management Domain"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.ManagementDomain); } }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "[" + cc.P.ManagementDomain + "] > ";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Unlike the service names there is no default, so blank input with nothing stored
                // clears the domain just as "-" does.
                if (argument != null && "-" != argument)
                {
                    bool matched = Regex.IsMatch(argument, @"^(?!.*[\\/])[\x20-\x7E]{1,256}$");
                    if (matched == true)
                    {
                        cc.P.ManagementDomain = argument;
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Error("E5004-02: management domain identifier malformed.");
                        next = null;
                    }
                }
                else
                {
                    cc.P.ManagementDomain = null;
                    next = cc.GetNextState(this);
                }
            }
        }

        //----
        class VoucherCodeDefault : PropertyInputState
        {
            public override string Header { get { return "U4993-22: Default Voucher Code"; } }

            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.VoucherCodeDefault); } }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Any text is accepted, and "-" or blank input with nothing stored clears the
                // code. Both paths go directly to PublicAccess rather than through GetNextState.
                if (argument != null && "-" != argument)
                {
                    cc.P.VoucherCodeDefault = argument;
                    next = new PublicAccess();
                }
                else
                {
                    cc.P.VoucherCodeDefault = null;
                    next = new PublicAccess();
                }
            }
        }

        //----
        class PublicAccess : PropertyInputState
        {
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.PublicAccess); } }

            public override string Header { get { return "P4937-05: Public Access Groups"; } }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Only the exact lower-case word "public" is accepted, because parameter input is
                // not lower-cased. Blank input keeps a stored "public" or, with nothing stored,
                // clears the setting.
                if (argument == "public")
                {
                    cc.P.PublicAccess = "public";
                    next = new LogDestination();
                }
                else if (argument == null)
                {
                    cc.P.PublicAccess = null;
                    next = new LogDestination();
                }
                else
                {
                    cc.Warning("W5004-21: group argument was not accepted.");
                    next = null;
                }
            }
        }

        //----
        class LogDestination : PropertyInputState
        {
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.LogDestination); } }

            public override string Header { get { return "U4734-10: Diagnostic Log Destination"; } }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Blank input with nothing stored falls back to the built-in destination URL.
                if (argument == null)
                {
                    cc.P.LogDestination = "https://logup.example:42102/";
                    next = cc.GetNextState(this);
                }
                else
                {
                    Uri destination;
                    if (Uri.TryCreate(argument, UriKind.Absolute, out destination) == true)
                    {
                        cc.P.LogDestination = destination.ToString();
                        next = cc.GetNextState(this);
                    }
                    else
                    {
                        cc.Warning("U4734-10: Log destination URI expected.");
                        next = null;
                    }
                }
            }
        }

        //----
        class RepositoryServices : PropertyInputState
        {
            public override string PropertyName { get { return nameof(CUBEConfigurationParameters.RepositoryServices); } }

            public override string Header { get { return "R4981-11: Repository Services"; } }

            /// <summary>
            /// Lists choices although this is a parameter prompt, so the typed text is compared
            /// without lower-casing.
            /// </summary>
            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                yield return "1) No Services";
                yield return "2) Enable Home Repository Service";
            }

            //----
            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Blank input has already been replaced by the stored value, so it lands here and
                // continues unchanged; the same happens when typed text equals the stored value
                // exactly.
                if (argument == cc.P.RepositoryServices)
                {
                    next = cc.GetNextState(this);
                    return; // unchanged
                }

                switch (argument)
                {
                    case "":
                    case null:
                        next = cc.GetNextState(this);
                        break;
                    // "1" removes the service setting and "2" stores the fixed service identifier;
                    // any other text warns and re-prompts.
                    case "1":
                        cc.P.RepositoryServices = null;
                        next = cc.GetNextState(this);
                        break;
                    case "2":
                        cc.P.RepositoryServices = "cube/home-5028";
                        next = cc.GetNextState(this);
                        break;
                    default:
                        cc.Warning("E5031-03: invalid selection " + argument.Quote() + " .");
                        next = null;
                        break;
                }
            }
        }

        //----
        class CertificateMenu : MenuInputState
        {
            public override string Header
            {
                get { return "U4735-19: Certificate Configuration"; }
            }
            public override string DefaultOption
            {
                get
                {
                    return "Q";
                }
            }
            public override IEnumerable<string> Options
            {
                get
                {
                    return new[]
                    {
                        "1) Show Certificate",
                        "2) Request Certificate",
                        "3) Export Credential",
                        "",
                        "L) List Certificates in CertStores",
                        "R) Remove Certificate from CertStores",
                        "",
                        "Q) Exit Certificate Menu",
                    };
                }
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                // Options 1 and l print and then re-prompt this menu because next stays null.
                // Through DefaultOption, blank input becomes q.
                switch (argument)
                {
                    case "1":
                        {
                            cc.CertificatePrint();
                            next = null;
                            break;
                        }
                    case "2":
                        {
                            next = new CertificateRequestMenu();
                            break;
                        }
                    case "3":
                        {
                            // A fresh exporter is created for each export and receives its file
                            // name from the next prompt.
                            next = new CUBE5003Configurator.CertificateFileNameInput(new CertificateExporter());
                            break;
                        }
                    case "r":
                        {
                            // The hash prompt gets a factory that builds the removal action from
                            // the hash it collected; the action returns to a new certificate menu
                            // after success or failure.
                            next = new CertificateHashInput((j) => new CUBE5003Configurator.ActionRunning(new CUBE5003Configurator.CertificateMenu(), new CertificateStoreRemoval { CertHashString = j.CertHashString }));
                            break;
                        }
                    case "l":
                        {
                            // Runs the listing synchronously on this handler, so an exception it
                            // raises propagates to ProcessInput.
                            new CertificateListing { Configurator = cc }.Execute().Wait();
                            next = null;
                            break;
                        }
                    case "q":
                        {
                            // Exit from Certificate Configuration
                            next = new ConfigurationExists();
                            break;
                        }
                    default:
                        {
                            cc.Warning("W5004-04: choice was not accepted.");
                            next = null;
                            break;
                        }
                }
            }
        }

        //----
        class CertificateRequestMenu : MenuInputState
        {
            public override string Header
            {
                get { return "U4735-19: Certificate Request"; }
            }
            public override string DefaultOption
            {
                get
                {
                    return "Q";
                }
            }
            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                return new[]
                {
                    "1) Generate self-signed X.509 Certificate",
                    "2) Request BRALERA Repository X.509 Certificate",
                    "",
                    "Q) Cancel Certificate Request",
                };
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                switch (argument)
                {
                    case "1":
                        {
                            // Both request actions come back to this menu on failure and go to a
                            // new Assessment on success, so the new certificate is assessed.
                            next = new ActionRunning(this, new CertificateRequestSelfSigned(), new Assessment());
                            break;
                        }
                    case "2":
                        {
                            next = new ActionRunning(this, new CertificateRequestTrustedName(), new Assessment());
                            break;
                        }
                    case "q":
                        {
                            next = new CertificateMenu();
                            break;
                        }
                    default:
                        {
                            cc.Warning("W5004-06: choice was not accepted.");
                            next = null;
                            break;
                        }
                }
            }
        }

        //----
        class CertificateFileNameInput : InputState
        {
            public CertificateFileNameInput(CertificateExporter certificateExporter)
            {
                this.Exporter = certificateExporter;
            }

            public CertificateExporter Exporter { get; }

            public override string GetHeader()
            {
                return "U5025-04: Export Credential (PKCS#12)";
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "File Name > ";
            }

            //----
            public override bool Assess(CUBE5003Configurator cc, InputEvent e, out StatefulObject.StateBase next)
            {
                // WasCancelled is not consulted: any blank text, cancelled or not, warns and
                // returns to the certificate menu.
                if (string.IsNullOrWhiteSpace(e.Text) != true)
                {
                    this.Exporter.FileName = e.Text;
                    // No next state is given, so ActionRunning returns to the certificate menu
                    // after both success and failure.
                    next = new ActionRunning(new CertificateMenu(), this.Exporter);
                }
                else
                {
                    cc.Warning("W5024-04: file name required.");
                    next = new CertificateMenu();
                }
                return next != null;
            }
        }

        //----
        class CertificateHashInput : InputState
        {
            /// <summary>
            /// The factory is stored and called only after a valid hash has been entered, with this
            /// state as its argument.
            /// </summary>
            public CertificateHashInput(Func<CertificateHashInput, StatefulObject.StateBase> next)
            {
                this.Next = next;
            }

            public Func<CertificateHashInput, StatefulObject.StateBase> Next { get; }

            public string CertHashString { get; private set; }

            public override string GetHeader()
            {
                return "R5024-08: Remove Certificate from CertStores";
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "Certificate Hash (HEX) > ";
            }

            //----
            public override bool Assess(CUBE5003Configurator cc, InputEvent e, out StatefulObject.StateBase next)
            {
                if (e.WasCancelled == true)
                {
                    next = new CertificateMenu();
                }
                else if (Regex.IsMatch(e.Text, @"^[0-9A-Fa-f]+$") == true)
                {
                    // Any non-empty run of hex digits is accepted, with no length check. The text
                    // is stored on this state before Next builds the follower, so the factory can
                    // read CertHashString.
                    this.CertHashString = e.Text;
                    next = this.Next(this);
                }
                else
                {
                    cc.Warning("W5025-01: HEX encoded certificate hash (SHA-1) expected.");
                    next = null;
                }
                return next != null;
            }
        }

        //----
        class ServiceMenu : MenuInputState
        {
            public override string Header
            {
                get { return "M5023-04: Service Process Configuration"; }
            }

            public override string GetLabel(IConfiguratorToAction cc)
            {
                return "[Q] > ";
            }

            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                // The first entry depends on the last assessment: install when no service is
                // installed, start when installed but stopped, stop only when running. Removal and
                // exit are always listed.
                if (cc.Status.IsServiceInstalled != true)
                {
                    yield return "I) Install and Start Service";
                }
                else if (cc.Status.IsServiceRunning != true)
                {
                    yield return "S) Start Service";
                }

                if (cc.Status.IsServiceRunning == true)
                {
                    yield return "T) Stop Service";
                }

                yield return "U) Remove Service";
                yield return "";
                yield return "Q) Exit Service Menu";
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                switch (argument)
                {
                    case "i":
                        {
                            // i and s both run ServiceInstallation and differ only in forceUpdate;
                            // s is also accepted when it is not listed.
                            next = new ActionRunning(this, new ServiceInstallation(forceUpdate: true), new Assessment());
                            break;
                        }
                    case "s":
                        {
                            next = new ActionRunning(this, new ServiceInstallation(forceUpdate: false), new Assessment());
                            break;
                        }
                    case "t":
                        {
                            next = new ActionRunning(this, new ServiceStop(), new Assessment());
                            break;
                        }
                    case "u":
                        {
                            next = new ActionRunning(this, new ServiceRemoval(), new Assessment());
                            break;
                        }
                    // Blank input arrives as null, because DefaultOption is empty, and exits like
                    // q, matching the "[Q]" label.
                    case "q":
                    case null:
                        {
                            next = new ConfigurationExists();
                            break;
                        }
                    default:
                        {
                            cc.Warning("W5004-16: unsupported option.");
                            next = null;
                            break;
                        }
                }
            }
        }

        //----
        class PublicAccessMenu : MenuInputState
        {
            public override string DefaultOption { get { return "Q"; } }

            public override IEnumerable<string> GetOptions(IConfiguratorToAction cc)
            {
                // Each entry is listed only when the matching parameter was set in the editing
                // chain; q, or Enter through the "Q" default, returns to the main menu.
                if (cc.P.PublicAccess != null)
                    yield return "P) Grant Public Access";

                if (cc.P.VoucherCodeDefault != null)
                    yield return "V) Setup Default Voucher Code";

                yield return "Q) Exit Access Control Menu";
            }

            protected override void Assess(CUBE5003Configurator cc, string argument, out StatefulObject.StateBase next)
            {
                switch (argument)
                {
                    case "p":
                        {
                            // Both access actions come back to this menu on failure and go to a
                            // new Assessment on success.
                            next = new ActionRunning(this, new PublicAccessConfigurator(), new Assessment());
                            break;
                        }
                    case "v":
                        {
                            next = new ActionRunning(this, new VoucherCodeConfigurator(), new Assessment());
                            break;
                        }
                    case "":
                    case "q":
                        {
                            next = new ConfigurationExists();
                            break;
                        }
                    default:
                        {
                            cc.Warning("W5004-18: unsupported option.");
                            next = null;
                            break;
                        }
                }
            }
        }

        //----
        class Ready : ConclusiveState
        {

        }

        //----
        class Failed : ConclusiveState
        {
            /// <summary>
            /// The stored error becomes the result of the Start tasks that ConclusiveEnter
            /// completes.
            /// </summary>
            public Failed(Exception error)
            {
                this.Error = error;
            }

            public override Exception Error { get; }
        }

        //----
        class Cancelled : ConclusiveState
        {
        }

        //----
        class PreparationCompletedEvent : EventBase
        {
            public PreparationCompletedEvent()
            {
            }
        }

        //----
        class AssessmentResultEvent : EventBase
        {
            /// <summary>
            /// Error holds the assessment task's exception, which is null when the task ran to
            /// completion.
            /// </summary>
            public AssessmentResultEvent(AssessmentStatus status, Exception exception)
            {
                this.Status = status;
                this.Error = exception;
            }

            public AssessmentStatus Status { get; }

            public Exception Error { get; }
        }

        //----
        class InputEvent : EventBase
        {
            /// <summary>
            /// Raw console text; menu states and parameter states each normalise it in their own
            /// Assess overloads.
            /// </summary>
            public string Text;
            public bool WasCancelled;

            public InputEvent(string text, bool wascancelled)
            {
                this.Text = text;
                this.WasCancelled = wascancelled;
            }
        }

        //----
        class GotoStateEvent : EventBase
        {
            /// <summary>
            /// Lets OnEnterState name a follower state by queuing this event instead of calling
            /// SetState itself.
            /// </summary>
            public GotoStateEvent(StatefulObject.StateBase next)
            {
                this.Next = next;
            }

            public StatefulObject.StateBase Next { get; }
        }

        //----
        class ActionRunEvent : EventBase
        {
            public ActionRunEvent()
            {
            }
        }

        //----
        class ActionCompleteEvent : EventBase
        {
            /// <summary>
            /// Trigger links the completion to the run event that started the action.
            /// </summary>
            public ActionCompleteEvent(ActionRunEvent e, Exception exception)
            {
                this.Trigger = e;
                this.Error = exception;
            }

            public ActionRunEvent Trigger { get; }

            public Exception Error { get; }
        }
        public string CertHashString {get; set;}

        /// <summary>
        /// Binds each event type to its Process method; SetState is called only from these
        /// handlers, while OnEnterState moves on by queuing events.
        /// </summary>
        public CUBE5003Configurator()
        {
            _conclusionwaiters = new WaitableEventQueue<WaitableEvent>();

            this.AddHandler<StartEvent>(this.ProcessStart);
            this.AddHandler<AssessmentResultEvent>(this.ProcessAssessment);
            this.AddHandler<GotoStateEvent>(this.ProcessGotoState);
            this.AddHandler<ActionRunEvent>(this.ProcessActionRun);
            this.AddHandler<ActionCompleteEvent>(this.ProcessActionComplete);
            this.AddHandler<CertificateInstalledEvent>(this.ProcessCertificateInstalled);
            this.AddHandler<PreparationCompletedEvent>(this.ProcessPreparationCompleted);
            this.AddHandler<InputEvent>(this.ProcessInput);
        }

        /// <summary>
        /// The returned task completes when ProcessStart is done with the event: at once if the
        /// machine has already concluded or the call is rejected, otherwise when a conclusive state
        /// is entered.
        /// </summary>
        public override Task Start()
        {
            var e = this.QueueEvent(new StartEvent());
            return e.Task;
        }

        # region -- Behaviour --

        /// <summary>
        /// Dispatches on the type of the state entered. Entry work that leads to another state
        /// queues an event rather than setting the state directly.
        /// </summary>
        protected override void OnEnterState(StatefulObject.StateBase snew)
        {
            base.OnEnterState(snew);

            if (snew is Preparation)
            {
                this.PreparationWork();
            }
            else if (snew is Assessment)
            {
                this.AssessmentEnter();
            }
            else if (snew is ConfigurationPrinting)
            {
                this.ConfigurationSummary();
                this.QueueEvent(new GotoStateEvent(new Review()));
            }
            else if (snew is InputState input && input != null)
            {
                this.InputStateEnter(input);
            }
            else if (snew is Saving)
            {
                // Saving writes the parameters and then assesses again, so the main menu reflects
                // the saved configuration.
                this.ConfigurationWrite();
                this.QueueEvent(new GotoStateEvent(new Assessment()));
            }
            else if (snew is ActionRunning)
            {
                this.QueueEvent(new ActionRunEvent());
            }
            else if (snew is ConclusiveState conclusive && conclusive != null)
            {
                this.ConclusiveEnter(conclusive);
            }
        }

        private void PreparationWork()
        {
            // Preparation only queues its completion event, which ProcessPreparationCompleted
            // turns into the first Assessment.
            this.QueueEvent(new PreparationCompletedEvent());
        }

        private void AssessmentEnter()
        {
            this.ConfigurationDetect();
            var g = new AssessmentGenerator();
            // The continuation runs whether the generator succeeds or faults. t.Exception is null
            // on success, and the status is taken from the generator in both cases.
            g.WithConfigurator(this).Execute().ContinueWith(t => this.AssessmentCompleted(g, t));
        }

        private void AssessmentCompleted(AssessmentGenerator g, Task t)
        {
            // Posts the status and any exception as an event, so the state change happens in
            // ProcessAssessment and not on the continuation.
            this.QueueEvent(new AssessmentResultEvent(g.Status, t.Exception));
        }

        private void InputStateEnter(InputState input)
        {
            var args = new InteractiveConsoleHelper.InputParameters()
            {
                Options = input.GetOptions(this)?.ToArray(),
                Header = input.GetHeader(),
                Description = input.GetDescription(),
                Label = input.GetLabel(this),
            };

            // The console request is asynchronous. Its outcome comes back as an InputEvent, or as
            // an ErrorEvent if the request faulted or produced no InputResult.
            this.ConsoleHelper.InputRequest(args).ContinueWith(t =>
            {
                var ex = t.Exception;
                if (ex != null)
                {
                    this.QueueEvent(new ErrorEvent(ex));
                }
                else if (t.Result is InteractiveConsoleHelper.InputResult res && res != null)
                {
                    this.QueueEvent(new InputEvent(res.Text, res.WasCancelled));
                }
                else
                {
                    this.QueueEvent(new ErrorEvent(new InvalidOperationException()));
                }
            });
        }

        private void ConclusiveEnter(ConclusiveState conclusive)
        {
            var error = conclusive.Error;
            // Detaching hands all current waiters to the deferred worker at once, so Start calls
            // processed later find a conclusive state and complete on their own.
            var waiters = _conclusionwaiters.Detach();
            DeferredCompletionWorker.Instance.QueueWork(() => waiters.Complete(error));
        }

        #endregion // Behaviour

        #region -- Methods --

        /// <summary>
        /// Follower table for the editing chain; prompts not listed here name their follower
        /// directly. For example, with Protocols "crrp" the communication model step clears the set
        /// and GetNextCommunicationSetup skips https, returning the relay endpoint prompt; once
        /// that step marks crrp, the manifest catalog prompt follows.
        /// </summary>
        private StatefulObject.StateBase GetNextState(StatefulObject.StateBase argument)
        {
            switch (argument)
            {
                case LogDestination _:
                    return new RepositoryServices();
                case RepositoryServices _:
                    return new ConfigurationPrinting();
                case P_DatabaseCatalogName _:
                    return new P_DatabaseBackupFileName();
                case P_DatabaseBackupFileName _:
                    return new P_CommunicationModel();
                case P_CommunicationModel _:
                    _wasprotocolconfigured.Clear();
                    return GetNextCommunicationSetup(argument);
                case P_RepositoryLocalIPAddress _:
                    return new P_RepositoryLocalHttpPort();
                case P_RepositoryLocalHttpPort _:
                    this.SetProtocolConfigured("https"); // cube+https
                    return GetNextCommunicationSetup(argument);

                case P_RelayEndpoints _:
                    this.SetProtocolConfigured("crrp"); // cube+crrps
                    return GetNextCommunicationSetup(argument);
                case P_ManifestCatalog _:
                    return new P_ServiceName();
                case P_ServiceName _:
                    // Each protocol is marked as configured only after its last input state is
                    // accepted, so the chain visits HTTPS address and port first, then relay
                    // endpoints, then the manifest catalog. The set is cleared when the communication
                    // model is accepted, so a second editing pass in the same session visits the
                    // protocol steps again.
                    return new P_ServiceDisplayName();
                case P_ServiceDisplayName _:
                    return new P_ManagementDomain();
                case P_ManagementDomain _:
                    return new VoucherCodeDefault();
                default:
                    // An input state without an entry throws from its Assess, and ProcessInput
                    // turns that into an ErrorEvent.
                    throw new InvalidOperationException("E5031-04: no follower state for [" + argument + "] defined.");
            }
        }

        private StatefulObject.StateBase GetNextCommunicationSetup(StatefulObject.StateBase argument)
        {
            // https is checked before crrp, so with both protocols the address and port prompts
            // come before the relay endpoints. Once every supported protocol is marked, the
            // manifest catalog follows.
            if (IsProtocolSupported("https") == true && IsProtocolConfigured("https") != true)
                return new P_RepositoryLocalIPAddress();
            else if (IsProtocolSupported("crrp") == true && IsProtocolConfigured("crrp") != true)
                return new P_RelayEndpoints();
            else
                return new P_ManifestCatalog();
        }

        private bool IsProtocolSupported(string protocol)
        {
            // A plain substring test on the stored protocol list: "https crrp" contains both
            // "https" and "crrp". Protocols is set before P_CommunicationModel moves on.
            return this.P.Protocols.Contains(protocol); // configured in last session
        }

        private bool IsProtocolConfigured(string protocol)
        {
            return _wasprotocolconfigured.Contains(protocol);
        }

        private void SetProtocolConfigured(string protocol)
        {
            _wasprotocolconfigured.Add(protocol);
        }
        # endregion // Methods

        #region -- Processing --

        private void ProcessStart(StartEvent e)
        {
            bool enqueued = false;
            Exception error = null;
            try
            {
                // A first Start moves the machine out of Initial; the checks below then act on the
                // state that results.
                if (this.State is StatefulObject.Initial)
                {
                    this.SetState(new Preparation());
                }

                if (this.State is ConclusiveState)
                {
                    // nop
                }
                else if (this.State is IntermediateState)
                {
                    // Queued events are completed later by ConclusiveEnter. If Enqueue returns
                    // false, the event is completed right away below.
                    enqueued = _conclusionwaiters.Enqueue(e);
                }
                else
                {
                    // semantics undefined
                    throw new InvalidOperationException("E5003-25: cannot configure in state [" + this.State + "].");
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }

            // Covers the conclusive case, completed without error, a refused enqueue, and the
            // exception path, completed with that exception.
            if (enqueued == false)
            {
                e.Complete(error);
            }
        }

        private void ProcessPreparationCompleted(PreparationCompletedEvent e)
        {
            // Only Preparation may complete; in any other state the event is reported and ignored.
            if (this.State is Preparation)
                this.SetState(new Assessment());
            else
                this.ReportUnhandledEvent(e);
        }

        private void ProcessAssessment(AssessmentResultEvent e)
        {
            if (this.State is IntermediateState)
            {
                var error = e.Error;
                if (error != null)
                {
                    // A faulted assessment ends the machine in Failed, which completes the waiting
                    // Start tasks with that exception.
                    this.SetState(new Failed(error));
                }
                else
                {
                    this.Status = e.Status;

                    if (this.Verbose == true || (this.State as Assessment)?.ShowResult == true)
                    {
                        this.AssessmentStatusPrint(this.Status);
                    }

                    this.PrintAssessmentIndication();

                    // An invalid configuration leads to the setup menu and a valid one to the full
                    // main menu; both come after the indication box has been printed.
                    if (this.Status.IsConfigurationValid != true)
                    {
                        this.SetState(new ConfigurationNotPresent());
                    }
                    else
                    {
                        this.SetState(new ConfigurationExists());
                    }
                }
            }
            else
                this.ReportUnhandledEvent(e);
        }

        private void PrintAssessmentIndication()
        {
            string text;
            var title = "M5023-03: Assessment Indication";
            var severity = LogSeverity.information;
            // Each known indication maps to a fixed message and severity. An unlisted value prints
            // its enum name at information severity.
            switch (this.Status.Indication)
            {
                case AssessmentIndication.ElevationRequired:
                    text = "Elevation required, run as administrator.";
                    severity = LogSeverity.error;
                    break;
                case AssessmentIndication.ConfigurationRequired:
                    text = "Configuration NOT present, please configure.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.DnsConfiguration:
                    text = "DNS hostname " + this.P.HostName.Quote() + " does NOT resolve, please\ncheck your name-server.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.CertificateRequired:
                    text = "Repository certificate is NOT available.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.ServiceInstall:
                    text = "Repository service is NOT installed.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.ServiceStart:
                    text = "Repository service is NOT running.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.ConnectionFails:
                    text = "Repository connection does NOT work.";
                    severity = LogSeverity.warning;
                    break;
                case AssessmentIndication.ReadyToRun:
                    text = "Repository service is running.";
                    severity = LogSeverity.success;
                    break;
                default:
                    text = this.Status.Indication.ToString();
                    break;
            }

            // Waits for the box to be printed before ProcessAssessment enters the next menu.
            this.ConsoleHelper.PrintBox(text, title, severity).Wait();
        }

        private void ProcessInput(InputEvent e)
        {
            try
            {
                if (this.State is InputState input && input != null)
                {
                    // A false result means the state rejected the input. Re-entering it repeats
                    // the prompt without calling SetState, so OnEnterState does not run again.
                    if (input.Assess(this, e, out var next) == true)
                    {
                        this.SetState(next);
                    }
                    else
                    {
                        this.InputStateEnter(input);
                    }
                }
                else
                {
                    this.ReportUnhandledEvent(e);
                }
            }
            catch (Exception error)
            {
                // Exceptions from Assess, such as a failed directory creation or a state missing
                // from GetNextState, leave the state unchanged and are passed on as an ErrorEvent.
                this.QueueEvent(new ErrorEvent(error));
            }
        }

        private void ProcessGotoState(GotoStateEvent e)
        {
            // Moves to the given state unconditionally, whatever the current state is.
            this.SetState(e.Next);
        }

        private void ProcessActionRun(ActionRunEvent ex)
        {
            if (this.State is ActionRunning run && run != null)
            {
                try
                {
                    // The completion is queued from the action task's continuation. Exceptions
                    // thrown while starting the action are reported through the same completion
                    // event.
                    run.Action.WithConfigurator(this).Execute().ContinueWith(t => this.QueueEvent(new ActionCompleteEvent(ex, t.Exception)));
                }
                catch (Exception exception)
                {
                    this.QueueEvent(new ActionCompleteEvent(ex, exception));
                }
            }
            else
            {
                this.ReportUnhandledEvent(ex);
            }
        }

        private void ProcessActionComplete(ActionCompleteEvent e)
        {
            if (this.State is ActionRunning run && run != null)
            {
                var error = e.Error;
                if (error != null)
                {
                    this.Error("E5004-05: CUBE repository setup action [" + run.Action + "] failed:\n" + error.ToSummaryString(), error);
                    // On failure the error is logged and the previous state is re-entered, which
                    // for a menu shows its prompt again.
                    this.SetState(run.Previous);
                }
                else
                {
                    // Saves only after success and only when parameters changed, which includes
                    // the certificate parameter set by ProcessCertificateInstalled while the
                    // action ran.
                    if (this.ParametersAreModified() == true)
                    {
                        this.ConfigurationWrite();
                    }

                    this.SetState(run.Next);
                }
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }

        private void ProcessCertificateInstalled(CertificateInstalledEvent e)
        {
            this.CredentialSet(e.Credential);

            // The credential is always applied, but the certificate parameter is updated only
            // during an action, after which ProcessActionComplete saves it. During an Assessment
            // the event changes nothing else.
            if (this.State is ActionRunning)
            {
                this.P.RepositoryCertificate = this.GetRepositoryCertificateParameter();
            }
            else if (this.State is Assessment)
            {
                // nope
            }
            else
            {
                this.ReportUnhandledEvent(e);
            }
        }
        # endregion // Processing

    }
}
