/*
 * Adapts a CUBE client to the DORLERIA stream, status, publication, subscription and retention
 * interfaces, mostly by forwarding calls to Client and converting argument and result types
 * between the two models. Async stream reads go through the local stream cache: a key missing
 * there is fetched from the server, installed in the cache and then read back from it. Publication
 * writes convert the parameters once, give each anchor its own clone and attach to every anchor
 * concurrently, then flatten the responses into bindings. Status inquiry folds the typed items of
 * one status response into a single result and reports the outcome to the communication monitor.
 * The synchronous members block on the async calls.
 */
using DORLERIA.Converters;
using DORLERIA.Drivers.CUBE.Converters;
using DORLERIA.Drivers.CUBE.Data;
using DORLERIA.Exceptions;
using DORLERIA.Repositories.Data;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using DRATAVEL.Data;
using DRATAVEL.Network;
using Common;
using Common.Collections;
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA.Repositories;
using DORLERIA.Security.Data;
using DORLERIA.Security;
using DORLERIA.Publications.Data;
using DORLERIA.Diagnostics;
using System.Collections.Generic;
using Security.Context;
using DORLERIA.Drivers.CUBE.Abstract;
using DORLERIA.Publications;
using DRATAVEL.Security;
using DRATAVEL;

namespace DORLERIA.Drivers.CUBE
{

	/// <summary>
	/// Driver implementation for the DORLERIA C# module: CUBE.NET.
	/// The role of the driver is to provide access to CUBE 4 repositories for the DORLERIA C# module client.
	/// </summary>
	public class CubeRepositoryDriver: CubeDriverBase, IStreamRepository, IRepository, IRepositoryConnectivity, IStreamRepositoryAsync, IRepositoryStatusInquiry, ISubscriptionService, IPublicationService, IRetentionControl, IServiceProvider
	{

		/// <summary>
		/// Resolved on every access from the RepositoryManager singleton, so the cache is the one
		/// the manager currently holds, not one owned by this driver.
		/// </summary>
		protected ILocalStreamRepository LSR => RepositoryManager.Instance.LocalStreamCache;
		/// <summary>
		/// Set the first time ValidateSignature meets a null resolver and never reset, so that
		/// warning is logged at most once per driver instance.
		/// </summary>
		private bool _wasresolvermissing;

		/// <summary>
		/// Construct CubeRepositoryDriver from argument parameters.
		/// </summary>
		public CubeRepositoryDriver(RepositoryDriverParameters parameters)
			: base(parameters)
		{
			Trace(Verbose, "M4367-12: DORLERIA driver [" + this + "] (" + Location.Quote() + ", " + (Security == null ? "anonymous" : "[" + Security + "]") + ")", Log.GetStackTrace());
		}

		/// <summary>
		/// Checked on each access; it decides whether successful GET transfers are traced.
		/// </summary>
		private bool ShowIO => Common.ClassTrace.IsTraceEnabled(typeof(DORLERIARepositoryIODriverTraceFlag));
		
		/// <summary>
		/// Returns what the communication monitor reports; callers use it to gate their own warning
		/// or recovery messages. A null error reports Success, a non-null one reports ConnectionFailed.
		/// </summary>
		private bool ReportNetworkStatus(Exception error = null) =>
			Communication.Monitoring.CommunicationMonitor.Report((error == null)? 
				Communication.Monitoring.CommunicationMonitorEventCode.Success 
					: Communication.Monitoring.CommunicationMonitorEventCode.ConnectionFailed, "cube", Location, Security?.UserName, error);

		/// <summary>
		/// Rejects a null list, an empty list or any null anchor before Write starts a single
		/// attach, then returns an array so the per-anchor tasks run over a fixed set.
		/// </summary>
		private byte[][] ValidateAnchors(List<byte[]> anchors)
		{
			if (anchors == null || anchors.Count == 0 || anchors.Any(e => e == null))
				throw new ArgumentException("E4384-04: publication anchors required.");
			return anchors.ToArray();
		}

		#region BaseDriver overrides

		/// <summary>
		/// Hands out the CUBE client itself when asked for the client interface type; any other
		/// type is left to the base driver.
		/// </summary>
		public override object GetService(Type stype)
		{
			return
				stype == typeof(DRATAVEL.IBRIRORIOClient) ? Client
				: base.GetService(stype);
		}

		#endregion

		#region IRepositoryConnectivity implementation

		/// <summary>
		/// Check that repository is reachable and authentication is successful.
		/// </summary>
		public void CheckConnectivity()
		{
			// invoke empty status
			Client.Status().Wait();
		}

		#endregion

		#region IRepositoryStatusInquiry implementation

		/// <summary>
		/// The hostname check runs before the try block, so a location without a hostname throws
		/// ArgumentException. Request and item-processing failures, including an owner mismatch,
		/// are caught and stored in Error with IsConnected left false.
		/// </summary>
		public async Task<RepositorySessionStatus> GetStatus(IEnumerable<string> actions = null)
		{
			var result = new RepositorySessionStatus();
			// This placeholder stays only when the response carries no ServerStatus item.
			result.Implementation = "U4508-02:Unspecified";
			result.HostName = UriDiscriminator.GetHostName(Location);
			result.EndpointProtocol = Protocol;
			result.Location = Location;

			if (result.HostName == null)
				throw new ArgumentException("E5240-03: hostname argument required.");

			// A null actions argument leaves Actions null rather than empty.
			var request = new StatusRequest { Actions = actions?.ToList() };

			try
			{
				Trace(Verbose, "M4429-03: repository STATUS request ...", request.ToDebugString());

				var response = await this.Client.Status(request);

				Trace(Verbose, "M4429-03: repository STATUS response:", response.ToDebugString());

				result.UserName = response.UPN;

				foreach (var status in response.Items)
				{
					switch (status)
					{
						case SessionStatus s:
							result.ActiveQuota = s.ActiveQuota;
							result.AssertedQuota = s.AssertedQuota;
							result.SessionIdentifier = s.SessionIdentifier;
							result.AuthenticationMethod = s.AuthenticationMethod;
							result.GeneralAccess = s.GeneralAccess.ToString();
							result.BSPurchased = s.BSPurchased;
							result.BSUsed = s.BSUsed;
							break;

						case StorageStatus s:
							result.StorageKey = s.StorageKey;
							result.DisplayName = s.StorageName;
							break;

						case RepositoryStatus s:
							result.Owner = s.Owner;
							result.RepositoryServices = s.Services?.ToList();
							result.Location = Location;
							// An owner mismatch throws here, which stops processing of the
							// remaining items and lands in the catch below.
							if (s.Kind != RepositoryKind.Distributed)
								CheckRepositoryOwnerName(result.HostName, s);
							result.IsDistributed = s.Kind == RepositoryKind.Distributed;
							break;

						case RepositoryCertificateStatus s:
							// Only a certificate with the RepositoryOwner purpose is kept; if
							// several arrive, the last one wins.
							if (s.Purpose == "RepositoryOwner")
								result.Certificate = s.Certificate;
							break;

						case ServerStatus s:
							result.Implementation = s.ProductName;
							result.ServerVersion = s.SoftwareVersion;
							result.AcceptsClientCertificates = s.AcceptsClientCertificates;
							result.ServerTimestamp = s.Timestamp;
							break;

						case NodeStatus s:
							// ignore
							break;

						case RepositoryEndpointInfo s:
							// The list is created on the first endpoint item, so it stays null
							// when the response has none.
							result.EndpointLocations ??= new List<string>();
							result.EndpointLocations.Add(s.Location);
							break;

						default:
							Warning(true, "W4503-16:  status response item [" + status + "] was not used.");
							break;
					}
				}
				
				// The monitor's return value decides whether the recovery message is written, so
				// it is not logged on every successful status call.
				if(ReportNetworkStatus())
				{
					Trace(ShowWarnings, LogSeverity.success, "M5154-03: repository " + Location.Quote() + " connection recovered.");
				}

				// Reached only when the request succeeded and every item was processed without an
				// exception.
				result.IsConnected = true;
			}
			catch (Exception error)
			{
				// The pruned error is the one reported to the monitor and returned in Error.
				error = error.PruneToSignificant();
				if(ReportNetworkStatus(error))
				{
					Warning(ShowWarnings, "W4515-15: repository " + Location.Quote() + " STATUS failed:", Security?.ToDebugString(), error);
				}
				result.Error = error;
			}
			return result;
		}

		/// <summary>
		/// Localhost accepts any owner, with a warning. For other hosts the owner must match the
		/// hostname according to RepositoryNameValidator; TryEnableTrustInteractive returns false,
		/// so a mismatch always reports a failure and throws. A match reports success to the
		/// monitor.
		/// </summary>
		private void CheckRepositoryOwnerName(string hostname, RepositoryStatus rstatus)
		{
			if (hostname == "localhost")
			{
				Warning(ShowWarnings, "M5260-13: repository owner " + rstatus.Owner.Quote() + " accepted for localhost.",
					new { Hostname = hostname, Owner = rstatus.Owner, Status = rstatus }.ToDebugString());
			}
			else if (!RepositoryNameValidator.MatchRepositoryOwnerName(hostname, rstatus.Owner) && !TryEnableTrustInteractive())
			{
				var message = "E4515-14: repository " + Location.Quote() + " owner mismatch.";
				var error = new RepositoryConnectException(message);
				if(ReportNetworkStatus(error))
				{
					Warning(ShowWarnings, message, new { Hostname = hostname, Owner = rstatus.Owner, Status = rstatus }.ToDebugString());
				}
				throw error;
			}
			ReportNetworkStatus();
		}

		private bool TryEnableTrustInteractive()
		{
			return false;
		}

		#endregion

		#region IStreamRepository synchronous implementation

		/// <summary>
		/// Blocks on the async Get through the explicit interface, so it goes through the local
		/// cache. Because .Result is used, failures arrive wrapped in an AggregateException.
		/// </summary>
		public Stream Get(byte[] streamkey, object parameter = null)
		{
			return ((IStreamRepositoryAsync)this).Get(streamkey, parameter).Result;
		}

		/// <summary>
		/// Asks the server directly; unlike Get, it does not consult the local cache.
		/// </summary>
		public bool Head(byte[] digest, object parameter = null)
		{
			return Client.Head(digest, parameter).Result;
		}

		/// <summary>
		/// The parameter is converted before the upload starts, so an unsupported parameter type
		/// throws without sending anything.
		/// </summary>
		public byte[] Put(Stream stream, object parameter = null)
		{
			return Client.Put(stream, ConvertPutParameters(parameter)).Result;
		}

		#endregion

		#region IStreamRepositoryAsync implementation

		async Task<Stream> IStreamRepositoryAsync.Get(byte[] streamkey, object parameters)
		{
			Exception error = null;
			try
			{
				// The server is contacted only when the cache lacks the key, so repeated reads of
				// one key are served locally.
				if (!LSR.Head(streamkey, null))
				{
					Trace(Verbose, "M4375-06: CUBE method GET stream " + streamkey.To20String() + " " + Location.Quote() + " ...");
					// The network stream is disposed once it is installed, so the caller always
					// receives a stream read from the cache.
					using (var source = await Client.Get(streamkey, null))
					{
						await LSR.InstallStreamAsync(source);
					}
				}
				return LSR.ReadFile(streamkey);
			}
			catch (Exception exception)
			{
				error = exception.PruneToSignificant();
				// The error is assigned before the finally block runs, so the trace there reports
				// the failure and its type.
				throw error.PreserveStackTrace();
			}
			finally
			{
				// && binds tighter than ||, so this traces when ShowIO is on, or when there was an
				// error and warnings are shown.
				Trace(ShowIO || error != null && ShowWarnings, error == null ? LogSeverity.debug : LogSeverity.warning,
					"W5130-01: CUBE method GET stream " + streamkey.To20String() + " from " + Location.Quote() + (error != null ? " failed [" + error.GetType().Name + "]" : " successful") + ":", error);
			}
		}

		async Task<IEnumerable<byte[]>> IStreamRepositoryAsync.Head(IEnumerable<byte[]> streamkeys)
		{
			return await Client.Head(streamkeys);
		}

		async Task<byte[]> IStreamRepositoryAsync.Put(Stream source, object p)
		{
			var parameters = ConvertPutParameters(p);
			return await Client.Put(source, parameters);
		}

		#endregion

		#region IPublicationService implementation

		/// <summary>
		/// Anchor, parameter and signer validation happen before any network call, so bad input
		/// throws without attaching anything. ContentKey, ContentType and Index in the result come
		/// from the shared parameters, not from the per-anchor clones.
		/// </summary>
		public async Task<PublicationResult> Write(PublicationWriteParameters argument, object attachmentsigner = null)
		{
			// 1. validate input parameters:
			var anchors = ValidateAnchors(argument.Anchors);
			var parameters = new ParameterConverter().ConvertAttachParameters(argument);
			parameters.Retention = ConvertRetentionParameterList(argument.Retention);
			var signer = ValidateAttachmentSigner(attachmentsigner);

			// 2. run CUBE ATTACH method concurrently and asynchronously:
			var responses = await Task.WhenAll(anchors.Select(async a => await AttachOne(a, parameters.Clone(), signer)).ToArray());

			return new PublicationResult
			{
				ContentKey = parameters.ContentKey,
				ContentType = parameters.ContentType,
				Index = parameters.Index,
				Bindings = responses.SelectMany(BuildAttachBinding).ToList()
			};
		}

		/// <summary>
		/// Read publications according to the given CUBE read parameters.
		/// </summary>
		public IPublicationEnumerator Read(PublicationReadParameters argument, ICertificateResolver resolver)
		{
			// The reader only captures its arguments here; After falls back to its default when
			// none is given.
			return new CubePublicationReader(this, resolver, argument.AnchorKey, argument.ContentType)
			{
				After = argument?.After ?? default,
				Forward = argument.Forward					
			};
		}

		/// <summary>
		/// Validate publication signature (validation callback).
		/// </summary>
		/// <param name="result">The publication result awaiting validation.</param>
		/// <param name="resolver">The resolver to resolve certificates.</param>
		public async Task<bool> ValidateSignature(DORLERIA.Publications.Data.PublicationSignature result, ICertificateResolver resolver)
		{
			// Outcomes: a null resolver gives Unvalidated; a lookup or data-type error gives
			// Failed with Error set; a mismatch gives NotPresent. All of these return false. A
			// null result throws before the try block and is not caught.
			var signaturevalid = false;
			result = result ?? throw new ArgumentNullException(nameof(result));
			try
			{
				// The ArgumentException thrown here is caught below and ends as a Failed
				// disposition.
				if (!(result.OriginalData is CubeSignatureData sigdat))
					throw new ArgumentException("E4918-16: expected [CubeSignatureData], got [" + result.OriginalData + "].");

				if (resolver == null)
				{
					result.Disposition = SignatureDisposition.Unvalidated;

					if (!_wasresolvermissing)
					{
						_wasresolvermissing = true;
						Warning(Verbose, "W4510-37: certificate resolver unavailable.", Log.GetStackTrace());
					}
					return signaturevalid;
				}

				// 2. lookup user certificate by identity name, e.g. "O=1;OU=PLM;CN=admin .
				var signer = await LookupCertificate(resolver, result.UserName);

				// The check itself is delegated to the two-argument overload, using the CUBE
				// signature data and the security context resolved for the signer's name.
				signaturevalid = ValidateSignature(sigdat, signer);

				// An invalid signature is mapped to NotPresent rather than Failed; Failed is
				// reserved for exceptions.
				result.Disposition = signaturevalid ? SignatureDisposition.Valid : SignatureDisposition.NotPresent;
			}
			catch (Exception error)
			{
				error = error.PruneToSignificant();
				result.Disposition = SignatureDisposition.Failed;
				result.Error = error;

				Warning(true, "W4510-03: signature validation failed: " + error.Message, error);
			}
			return signaturevalid;
		}

		#endregion

		#region ISubscriptionService implementation

		/// <summary>
		/// Copies action, content type and content into a manifest request unchanged, and returns
		/// only the response's disposition and content.
		/// </summary>
		async Task<SubscriptionResult> ISubscriptionService.RegisterManifest(SubscriptionParameters parameters)
		{
			var request = new ManifestRequest
			{
				Action = parameters.Action,
				ContentType = parameters.ContentType,
				Content = parameters.Content
			};
			var response = await Client.Manifest(request);
			return new SubscriptionResult { Disposition = response.Disposition, Content= response.Content };
		}
		#endregion

		#region IRetentionControl implementation
		/// <summary>
		/// This method is not async, so the exception is thrown at the call itself rather than when
		/// the task is awaited.
		/// </summary>
		Task<RetentionPolicyInfo> IRetentionControl.GetPolicyInfo(string storagegroup)
		{
			throw new NotSupportedException();
		}

		/// <summary>
		/// Asks for the streams retained under a single policy name; the response results are
		/// flattened by ConvertRetentionStreamCollection.
		/// </summary>
		async Task<RetentionStreamCollection> IRetentionControl.GetStreamInfos(string policykey)
		{
			var request = new RetentionRequest
			{
				Action = RetentionAction.StreamListing,
				Parameters = new List<RetentionParameters> { new RetentionParameters { PolicyName = policykey } }
			};
			var response = await Client.Retain(request);
			return ConvertRetentionStreamCollection(response.Results);
		}

		/// <summary>
		/// The keys are materialised with ToList, so a null sequence throws ArgumentNullException
		/// before any request is sent.
		/// </summary>
		async Task IRetentionControl.Unretain(string storagegroup, IEnumerable<byte[]> keys)
		{
			var request = new RetentionRequest
			{
				Action = RetentionAction.Unretain,
				Parameters = new List<RetentionParameters> { new RetentionParameters { PolicyName = storagegroup } },
				Affected = new StreamKeySet() { StreamKeys = keys.ToList() }
			};
			await Client.Retain(request);
		}
		#endregion

		/// <summary>
		/// An ISecurityContext is used as given and null falls back to the driver's own Security;
		/// any other type, such as a string, throws NotSupportedException.
		/// </summary>
		private ISecurityContext ValidateAttachmentSigner(object argument)
		{
			return ((argument as ISecurityContext) ?? (argument == null ? this.Security
				: throw new NotSupportedException("E4838-04: attachment signer [" + argument + "] was not supported.")));
		}

		/// <summary>
		/// The lookup is scoped to this repository's locator and this driver's security. A result
		/// without a security context throws CertificateUnresolvedException, which
		/// ValidateSignature turns into a Failed disposition.
		/// </summary>
		private async Task<ISecurityContext> LookupCertificate(ICertificateResolver resolver, string username)
		{
			return (await resolver.Lookup(username, new CertificateLookupParameters
			{
				Affected = RepositoryManager.Instance.GetRepositoryLocator(Location), Security = Security
			}))
				.Security ?? throw new DORLERIA.Exceptions.CertificateUnresolvedException("E4510-30: certificate " + username.Quote() + " lookup failed using [" + resolver + "].");
		}

		/// <summary>
		/// Inserted and Updated map to Attached, Deleted to Detached, and NotFound and Failed to
		/// Failed; any other value becomes Unspecified.
		/// </summary>
		private PublicationBindingDisposition ConvertAttachDisposition(AttachDisposition disposition)
		{
			return 
				(disposition == AttachDisposition.Inserted || disposition == AttachDisposition.Updated) ?	PublicationBindingDisposition.Attached
				: (disposition == AttachDisposition.Deleted) ? PublicationBindingDisposition.Detached
				: (disposition == AttachDisposition.NotFound || disposition == AttachDisposition.Failed) ? PublicationBindingDisposition.Failed
				: PublicationBindingDisposition.Unspecified;
		}

		/// <summary>
		/// A null parameter gives null PutParameters, so the put is sent without retention
		/// settings.
		/// </summary>
		private PutParameters ConvertPutParameters(object p)
		{
			return p == null 
				? null : p is RepositoryRetentionParameters rrp ? new PutParameters { Retention = ConvertRetentionParameterList(rrp) }
				: throw new ArgumentException("E5051-06: CUBE method PUT parameter [" + p + "] was not supported.");
		}

		/// <summary>
		/// OfType drops null entries, so a single null argument yields an empty list rather than a
		/// null element.
		/// </summary>
		private List<RetentionParameters> ConvertRetentionParameterList(params RepositoryRetentionParameters[] rrp)
		{
			return rrp.OfType<RepositoryRetentionParameters>().Select(ConvertRetentionParameters).ToList();
		}

		private RetentionParameters ConvertRetentionParameters(RepositoryRetentionParameters rrp) => new RetentionParameters { PolicyName = rrp.PolicyName };

		/// <summary>
		/// Results whose StreamInfos is null are dropped before flattening; for example, results
		/// holding two infos and null give a collection of two.
		/// </summary>
		private RetentionStreamCollection ConvertRetentionStreamCollection(List<RetentionResult> results)
		{
			return new RetentionStreamCollection
			{
				StreamInfos = results.Select(s => s.StreamInfos).OfType<IEnumerable<RetentionStreamStatus>>().SelectMany(c => c).Select(ConvertRetentionStreamStatus).ToList()
			};
		}

		/// <summary>
		/// Only an ItemKind of exactly 1 sets IsMetadata; every other value leaves it false.
		/// </summary>
		private RetentionStreamInfo ConvertRetentionStreamStatus(RetentionStreamStatus argument) => new RetentionStreamInfo
		{
			StreamKey = argument.StreamKey,
			FileSize = argument.FileSize,
			IsMetadata = 1 == argument.ItemKind
		};

		/// <summary>
		/// As an iterator, this body runs only when the sequence is enumerated, so the
		/// missing-content exception is raised then and not at the call. It yields exactly one
		/// attachment, with "." as the index when none is given and the SHA-256 of the content as
		/// its key.
		/// </summary>
		private IEnumerable<AttachParameters> BuildAttachParameters(PublicationWriteParameters argument)
		{
			var attachment = new AttachParameters
			{
				ActionCode = AttachAction.Attach,
				Index = argument.AttachmentIndex ?? ".",
				ContentType = argument.ContentType,
				Content = argument.Content ?? throw new ArgumentException("E4447-07: attachment content required.")
			};
			BuildAccessControl(attachment, argument.Readers, AccessPrivilege.Read);
			BuildAccessControl(attachment, argument.Writers, AccessPrivilege.Write);
			BuildAccessControl(attachment, argument.Owners, AccessPrivilege.Owner);

			attachment.ContentKey = attachment.Content?.ToSHA256();

			yield return attachment;
		}

		/// <summary>
		/// Each call replaces AccessControl with a new object holding the earlier entries plus the
		/// new ones. The three calls above therefore accumulate read, write and owner entries in
		/// that order. A null names list throws.
		/// </summary>
		private void BuildAccessControl(AttachParameters inserted, List<string> names, AccessPrivilege privilege) =>	
			inserted.AccessControl = new AttachmentAccessControl{ Entries = (inserted.AccessControl?.Entries ?? Enumerable.Empty<AccessControlEntry>()).Concat(names.Select(n => new AccessControlEntry { Privilege = privilege, UserName = n })).ToList() };

		/// <summary>
		/// One binding per result in the response; every binding carries the response's anchor key
		/// and this driver's Location.
		/// </summary>
		private IEnumerable<PublicationBinding> BuildAttachBinding(AttachResponse response)
		{
			foreach (var result in response.Results)
			{
				yield return new PublicationBinding
				{
					AnchorKey = response.AnchorKey,
					PublicationTime = result.UpdateTime,
					RepositoryURI = Location,
					Disposition = ConvertAttachDisposition(result.Disposition),
					ErrorMessage = result.ErrorMessage
				};
			}
		}

		private async Task<AttachResponse> AttachOne(byte[] anchorkey, AttachParameters insert, ISecurityContext signer)
		{
			// A signature is computed only when none is set. This relies on each anchor receiving
			// a fresh clone; a shared instance would reuse the first anchor's signature.
			insert.Signature ??= CubeExtensions.ComputeAttachmentSignature(signer, anchorkey, insert);

			return await this.Client.Attach(anchorkey, new[] { insert });
		}
	}

	/// <summary>
	/// Repository finder for CUBE
	/// </summary>
	[ObjectFactory]
	class RepositoryFinder : IRepositoryFinder
	{
		/// <summary>
		/// Duplicate locations are ignored and insertion order is kept; the full set is passed to
		/// every Resolve call.
		/// </summary>
		private readonly OrderedSet<string> _givenuris = new OrderedSet<string>();

		/// <summary>
		/// Blocks on the async resolver for the result.
		/// </summary>
		public string[] Resolve(string argument)
		{
			return CubeRepositoryFinder.Resolve(argument, _givenuris.ToArray()).Result;
		}

		/// <summary>
		/// Mutates and returns this same instance, so repeated calls accumulate locations instead
		/// of replacing them.
		/// </summary>
		public IRepositoryFinder WithLocations(IEnumerable<string> locations)
		{
			this._givenuris.AddRange(locations);
			return this;
		}
	}
}
