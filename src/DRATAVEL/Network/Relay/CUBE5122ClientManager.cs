namespace DRATAVEL.Network.Relay;

using BRIVOTEC.Network;
using BRIVOTEC.Network.Logical.Data;
using BRIVOTEC.Network.Sockets;
using DRATAVEL.Diagnostics;
using Common;
using Common.Stateful;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;


public class CUBE5122ClientManager: StatefulObject
{
	private class ConnectEvent: WaitableEventTaskBase<string[],int>
	{
		public ConnectEvent(string[] parameters): base(parameters)
		{
		}
	}

	private class ServiceEntry
	{
		private readonly Lazy<CUBE5122ClientNode> _node;

		public string ServiceName {get;}

		public CUBE5122ClientNode Node => this._node.Value;

		public CUBE5122ClientManager Parent {get;}

		public ServiceEntry(CUBE5122ClientManager parent,string servicename)
		{
			this.Parent = parent;
			this.ServiceName = servicename;
			// The node is only built on the first read of Node, so registering an entry opens no
			// connection.
			this._node = new(() => this.Parent.ValidateNode(this.ServiceName));
		}
	}

	/// <summary>Provides a new instance of the singleton-type.</summary>
	public static CUBE5122ClientManager Instance {get;} = new();

	private readonly Dictionary<string,ServiceEntry> _entries;

	private readonly Lazy<INetworkAdapterAsync> _adapter;

	/// <summary>Gets a reference to the network adapter used for communication with relay nodes.</summary>
	public INetworkAdapterAsync Adapter => this._adapter.Value;

	protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(CUBE5122ClientEventsTraceFlag));

	private CUBE5122ClientManager()
	{
		// Service names are matched ignoring case, so "Repo" and "repo" share one entry and one
		// client node.
		this._entries = new(StringComparer.InvariantCultureIgnoreCase);

		this._adapter = new(this.ValidateAdapter);

		this.AddHandler<ConnectEvent>(this.ProcessConnect);
	}

	private INetworkAdapterAsync ValidateAdapter()
	{
		return new InternetNetworkAdapter();
	}

	private CUBE5122ClientNode ValidateNode(string servicename)
	{
		return new(this.Adapter,servicename);
	}

	private async void ProcessConnect(ConnectEvent e)
	{
		System.Exception? error = null;
		try
		{
			// A locator without any "r" query values gives null parameters, which fail here as an
			// empty endpoint list.
			IEnumerable<string> endpoints = e.Parameters ?? [];
			if (!endpoints.Any())
				throw new System.ApplicationException("E5163-04: endpoints required.");

			// All relay endpoints are bound in parallel; one failed bind fails the whole connect
			// event.
			await Task.WhenAll(endpoints.Select(endpoint => this.Adapter.BindAsync(endpoint,BindAction.Connect)));

			await this.Adapter.WaitForConnections(10,null);
		}
		catch (System.Exception x)
		{
			this.Warning(true,"W5170-10: @ProcessConnect: error: " + x.Message,x);
			error = x;
		}

		// Complete is reached on both paths, so a caller awaiting the event task is always
		// released, with or without an error.
		e.Complete(error);
	}

	/// <summary>Unified method to provide a <see cref="BRIVOTEC.Components.INetworkClientNode"/> implementing instance able to communicate to a relay peer identified by arguments.</summary>
	/// <param name="location">A <see cref="string"/> value of URI format identifying a service provider of CUBE library capabilities.</param>
	/// <returns>Returns an enumeration type promise to provide an instance implementing <see cref="BRIVOTEC.Components.INetworkClientNode"/>.</returns>
	public static async Task<BRIVOTEC.Components.INetworkClientNode> GetClientNode(string location)
	{
		CUBE5122URI uriparameters = ParseLocation(location);
		ServiceEntry e = Instance.GetEntry(uriparameters.ServiceName);
		CUBE5122ClientNode peer = e.Node;

		// Only an unconnected node triggers the relay bind; a later call for a connected service
		// returns the cached node at once.
		if (!peer.IsConnected)
		{
			await Instance.QueueEvent(new ConnectEvent(uriparameters.RelayEndpoints)).Task;
			await peer.Connect(false);
		}

		return peer;
	}

	private ServiceEntry GetEntry(string servicename)
	{
		ServiceEntry? entry;

		// The lookup and insert share one lock, so concurrent callers for the same name get the
		// same entry and node.
		lock (this._entries)
		{
			if (!this._entries.TryGetValue(servicename,out entry))
			{
				entry = new(this,servicename);
				this._entries.Add(servicename,entry);
			}
		}

		return entry;
	}

	/// <summary>Utility method to parse given location parameter into structured components.</summary>
	/// <param name="argument">A <see cref="string"/> value containing location information per CUBE specification.</param>
	/// <returns>Returns an instance of CUBE5122URI that holds structured parameters.</returns>
	public static CUBE5122URI ParseLocation(string argument)
	{
		// Splitting with a limit of 2 keeps any further '?' inside the query part. For
		// "cube:store?r=a&r=b" the parts are "cube:store" and "r=a&r=b".
		string[] parts = argument.Split(['?'],2);
		// Only the first ':' separates; "cube:store" gives ServiceName "store", and text without
		// ':' is rejected below.
		string[] content = parts[0].Split([':'],2);
		CUBE5122URI result = new();

		if (content.Length < 2)
			throw new ArgumentException("E5122-08: CUBE network-locator URI malformed.");

		result.ServiceName = content[1];

		if (1 < parts.Length)
		{
			// name1=value1&name2=value2
			var map = UriConverter.DecodeQueryString(parts[1]);

			// Every repeated "r" parameter becomes one relay endpoint, in query order.
			result.RelayEndpoints = map.GetValues("r");
		}

		return result;
	}
}
