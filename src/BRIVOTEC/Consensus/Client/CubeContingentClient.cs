/*
 * Implements the client interface over one contingent client node. Each request method builds the
 * matching operation and attaches the lazily created security context. It then awaits Node.Execute
 * on it and maps the operation's outputs to a response. Each operation is disposed through using,
 * after its outputs have been read. Notification listeners are cached per instance name so that
 * each name is registered with the node only once.
 */
using Common;
using BRIVOTEC.Consensus.Client.Operations;
using BRIVOTEC.Consensus.Client.Operations.Abstract;
using BRIVOTEC.Consensus.Data;
using BRIVOTEC.Consensus.Factory;
using BRIVOTEC.Consensus.Messages;
using BRIVOTEC.Network.Logical.Data;
using DRATAVEL;
using DRATAVEL.Data;
using DRATAVEL.Network;
using DRATAVEL.Security;
using System.Security.Cryptography.X509Certificates;

namespace BRIVOTEC.Consensus.Client;

public class CubeContingentClient : IBRIRORIOClient
{
	public IAccessTokenFactory? TokenFactory { get; set; }

	public string? Location { get; set; }

	public bool UseWebSocket { get; set; }

	protected IContingentClientNode Node { get; }

	public X509Certificate2? UserCredential { get; }

	private readonly Lazy<IClientSecurityContext?> _security;

	private readonly Dictionary<string, NotificationListener> _listeners;

	public IClientSecurityContext? Security => _security.Value;

	public object? Credential { get; set; }

	public CubeContingentClient(IContingentClientNode node, X509Certificate2? cred)
	{
		// A null node is rejected at construction, so no method needs to check Node later.
		Node = node ?? throw new ArgumentNullException(nameof(node));
		UserCredential = cred;
		// The security context is built on first access of Security and stays null when no
		// credential was given.
		_security = new Lazy<IClientSecurityContext?>(ValidateSecurityContext);
		_listeners = new Dictionary<string, NotificationListener>(); 
	}

	protected void Trace(bool condition, LogSeverity severity, string message, params object[] data)
	{
		if (condition)
		{
			Log.Create(severity)
				.WithHeader("[{0,-30}] {1}", this, message)
				.WithData(data)
				.Submit();
		}
	}

	private IClientSecurityContext? ValidateSecurityContext() => this.UserCredential is X509Certificate2 cert
		? new ClientSecurityContext(cert)
		: null;

	public void Dispose()
	{
	}
	/// <summary>
	/// Sends one attach operation per parameter, one after another, and collects failures instead
	/// of stopping. For example, with three parameters where the second fails, all three are still
	/// sent, and then an AggregateException with one error is thrown. No partial response is
	/// returned in that case.
	/// </summary>
	public async Task<DRATAVEL.Data.AttachResponse> Attach(byte[] anchorkey, params AttachParameters[] parameters)
	{
		List<Exception> errors = new();
		var key = ConsensusKeyFactory.FromBytes(anchorkey);
		var result = new DRATAVEL.Data.AttachResponse
		{
			AnchorKey = anchorkey!,
			Results = new List<AttachResult>(),
		};

		foreach (var parameter in parameters)
		{
			var requestoperation = new AttachOperation(key, parameter)
			{
				Security = Security,
			};
			using var attach = requestoperation;
			
			await Node.Execute(attach);
			var attachresp = attach.AttachResponse;
			if (attachresp == null)
			{
				errors.Add(new ApplicationException("E4769-14: attach response not received."));
				continue;
			}

			// Exactly one result is expected per operation, so a missing list, an empty list or
			// several results all count as incomplete.
			if (1 != (attachresp.Results?.Count ?? 0))
			{
				errors.Add(new ApplicationException("E4771-01: attach response incomplete."));
				continue;
			}

			var resultone = attachresp.Results!.First();
			if (resultone.Disposition == AttachDisposition.Failed)
			{
				// A fixed message is used when a failed result carries no error text of its own.
				var message = resultone.ErrorMessage ?? "E4771-02: attach result unspecified error.";
				errors.Add(new ApplicationException(message));
				continue;
			}

			result.Results.Add(resultone);
		}

		if (0 < errors.Count)
		{
			throw new AggregateException(errors);
		}

		return result;
	}

	/// <summary>
	/// Lookup and insert happen under the lock, so concurrent callers asking for the same name get
	/// the same listener. Registration with the node happens outside the lock, and only by the
	/// caller that added the entry.
	/// </summary>
	public Task<INotificationListener> CreateNotificationListener(string instance)
	{
		var added = false;
		NotificationListener? listener;
		lock (_listeners)
		{
			if (!_listeners.TryGetValue(instance, out listener))
			{
				listener = new NotificationListener(this);
				_listeners.Add(instance, listener);
				added = true;
			}
		}

		if (added)
		{
			Node.RegisterNotificationListener(listener, remove: false);
		}

		return Task.FromResult((INotificationListener)listener);
	}

	public async Task<Stream> Get(byte[] streamkey, object? parameter = null)
	{
		var keytoken = ConsensusKeyFactory.FromBytes(streamkey);
		// A fresh MemoryStream receives the content and is handed to the caller after the
		// operation is disposed.
		using var get = new GetOperation(keytoken)
		{
			Security = Security,
			Content = new MemoryStream(),
		};

		await Node.Execute(get);
		return get.Content!;
	}

	public async Task<bool> Head(byte[] streamkey, object? parameter = null)
	{
		var req = new StreamKeySet().WithStreamKey(streamkey);
		// True when the returned set contains any key. For a single requested key, this means the
		// node reported that key back.
		return (await Head(req)).StreamKeys.Any();
	}

	public async Task<IEnumerable<byte[]>> Head(IEnumerable<byte[]> keys)
	{
		var req = new StreamKeySet().WithStreamKeys(keys);
		var result = (await Head(req)).StreamKeys;
		// A null key list from the node becomes an empty sequence.
		return result ?? Enumerable.Empty<byte[]>();
	}

	public async Task<StreamKeySet> Head(StreamKeySet argument)
	{
		using var op = new HeadOperation(argument)
		{
			Security = Security,
		};
		await Node.Execute(op);
		return op.Output!;
	}

	public async Task<ManifestResponse> Manifest(ManifestRequest request)
	{
		using var manifest = new ManifestOperation
		{
			Security = Security,
			RequestContent = request.Content,
			RequestContentType = request.ContentType,
		};
		await Node.Execute(manifest);
		return new ManifestResponse() 
		{ 
			Content = manifest.ResponseContent! 
		};
	}

	public Task<PullResult> Pull(PullParameters parameters)
	{
		throw new NotImplementedException();
	}

	public Task<PushResult> Push(PushRequest request)
	{
		throw new NotImplementedException();
	}

	/// <summary>
	/// The key is the SHA-256 of the stream content. The position is reset before hashing and again
	/// before upload because hashing reads the stream forward, so the source must be seekable.
	/// </summary>
	public async Task<byte[]> Put(Stream source, PutParameters? parameter = null)
	{
		source.Position = 0;
		var keytoken = ConsensusKeyFactory.FromBytes(source.ToSHA256())!;
		source.Position = 0;
		using var put = new PutOperation(keytoken, source)
		{
			Security = Security,
			Parameters = parameter,
		};
		await Node.Execute(put);
		return put.Key!.Bytes;
	}

	public async Task<DRATAVEL.Data.QueryResponse> Query(DRATAVEL.Data.QueryRequest request)
	{
		var key = ConsensusKeyFactory.FromBytes(request.AnchorKey);
		using var query = new QueryOperation(key!)
		{
			Security = Security,
		};
		var p = request.Parameters;
		// The operation's own parameters are replaced only when the request supplies some.
		if(p != null)
		{
			query.Parameters = p;
		}
		await Node.Execute(query);
		return new()
		{
			AnchorKey = request.AnchorKey,
			Attachments = query.QueryResponse!.Attachments,
		};
	}

	public async Task<RetentionResponse> Retain(RetentionRequest request)
	{
		using var operation = new RetainOperation
		{
			Security = Security,
			Action = request.Action,
			Affected = request.Affected,
			Parameters = request.Parameters,
		};
		await Node.Execute(operation);
		return new RetentionResponse()
		{
			Policies = operation.Policies.ToList(),
			Results = operation.Results.ToList(),
		};
	}

	public async Task<StatusResponse> Status(StatusRequest? request = null)
	{
		using var operation = new StatusOperation
		{
			Security = Security,
		};

		await Node.Execute(operation);

		// Only the first response is returned; with no responses this yields null despite the
		// non-null return type.
		return operation.Responses.FirstOrDefault()!;
	}

	public async Task<SubscribeResponse> Subscribe(SubscribeRequest request)
	{
		using var operation = new SubscribeOperation()
		{
			KeysToAdd = request.Add,
			KeysToRemove = request.Remove,
			Security = Security,
		};

		await Node.Execute(operation);
		// The returned response carries no data from the operation.
		return new SubscribeResponse()
		{
		};
	}

	public async Task<ControlResponse> Control(ControlRequest request)
	{
		using var action = new ControlOperation()
		{
			Security = Security,
			Action = request.Action,
		};

		await Node.Execute(action);

		return new ControlResponse()
		{
			ContentType = action.OutputContentType!,
			Content = action.Output.ToArray(),
		};
	}

	/// <summary>
	/// The node calls Notify with an anchor key. The listener turns it into a notification
	/// indication and raises AnchorAttachment with the owning client as sender.
	/// </summary>
	private class NotificationListener : IContingentClientNotificationListener, INotificationListener
	{
		public CubeContingentClient Parent { get; }

		public NotificationListener(CubeContingentClient parent)
		{
			Parent = parent;
		}

		public event CubeNotificationEventHandler? AnchorAttachment;

		public event EventHandler? Closed;

		public void Dispose()
		{
			// Disposal only raises Closed, passing null event args.
			Closed?.Invoke(this, null!);
		}

		public void Notify(ConsensusKey key)
		{
			var indication = new NotificationIndication() { AnchorKey = key.Bytes! };

			AnchorAttachment?.Invoke(
				sender: Parent, 
				args: new CubeNotificationEventArgs(indication));
		}
	}
}
