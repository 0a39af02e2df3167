using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;

using DRATAVEL.Diagnostics;
using DRATAVEL.Network.Abstract;

using Common;
using Common.Stateful;

using System;
using System.Collections.Generic;
using System.Linq;

namespace DRATAVEL.Network;

/// <summary>
/// CUBE.NET (CRRP) server of the repository host: connects to the relay endpoints, publishes the
/// repository name there and serves the relayed requests through <see cref="CUBERepositoryServiceNode"/>
/// with the dispatcher of the HTTPS server.
/// </summary>
public class CUBE5122Server
	: StatefulObject, ICubeRepositoryServer
{
	private readonly List<string> _endpoints = new();

	private CUBERepositoryServiceNode _node;

	public IWebDispatcher Dispatcher { get; }

	public INetworkAdapter Adapter { get; }

	public bool IsRunning => this._node != null;

	/// <summary>Gets the service name published on the relays: the repository certificate's common name.</summary>
	public string ServiceName => this.Dispatcher.Security?.CommonName;

	/// <summary>Gets the locator clients use, e.g. "crrp:repo1?r=127.0.0.1:4040".</summary>
	public string Location => "crrp:" + this.ServiceName +
		(this._endpoints.Any() ? "?" + this._endpoints.Select(e => "r=" + e).ToSeparatorList("&") : "");

	protected bool ShowVerbose => ClassTrace.IsTraceEnabled(typeof(CUBE5122VerboseTraceFlag));

	public CUBE5122Server(IWebDispatcher dispatcher)
	{
		this.Dispatcher = dispatcher;
		this.Adapter = new InternetNetworkAdapter();
	}

	public void AddRelayEndpoints(string[] endpoints)
	{
		this._endpoints.AddRange(endpoints.Where(e => !string.IsNullOrWhiteSpace(e)));
	}

	public void Start()
	{
		foreach (string endpoint in this._endpoints)
		{
			this.Trace(this.ShowVerbose, "R5122-05: connecting to relay " + endpoint.Quote() + " ...");
			this.Adapter.Bind(endpoint, BindAction.Connect);
		}
		this.Adapter.WaitForConnections(10).Wait();

		this._node = new CUBERepositoryServiceNode(this, this.Adapter);
		this._node.ServicePublish(this.ServiceName);
		this.Dispatcher.RegisterServer(this);

		this.Trace(true, "M5122-06: CUBE.NET server " + this.Location.Quote() + " started.");
	}

	public override string ToString() => "CUBE5122Server(" + this.ServiceName + ")";

	protected override void Dispose(bool disposing)
	{
		this._node?.Dispose();
		this.Adapter.Dispose();

		base.Dispose(disposing);
	}
}
