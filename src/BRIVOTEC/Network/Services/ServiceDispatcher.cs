/*
 * Maps network nodes to message selectors and passes each message to a node whose selector accepts
 * it. When no selector accepts the message, it falls back to the base resolver's Transact. Every
 * read and write of the registry locks the same dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIVOTEC.Network.Abstract;

namespace BRIVOTEC.Network.Services
{
  /// <summary>Registry of node services for messaging handling.</summary>
  internal class ServiceDispatcher : ServiceResolver, IServiceDispatcher
  {
    private readonly Dictionary<INetworkNode, ServiceEntry> _services;

    public ServiceDispatcher(INetworkAdapter adapter)
      : base(adapter)
    {
      _services = new Dictionary<INetworkNode, ServiceEntry>();
    }

    public IEnumerable<INetworkNode> GetServiceNodes()
    {
      lock (_services)
      {
        // Returns a copy so callers need not hold the lock while enumerating.
        return _services.Values.Select(e => e.Node).ToList();
      }
    }
    
    /// <summary>
    /// A non-null selector adds or replaces the node's entry; a null selector removes an existing
    /// entry and adds nothing for an unknown node.
    /// </summary>
    public void RegisterService(INetworkNode node, Func<Message, bool> selector)
    {
      lock (_services)
      {
        if (!_services.TryGetValue(node, out _))
        {
          if (selector != null)
            _services.Add(node, new ServiceEntry(node, selector));
        }
        else
        {
          if (selector != null)
            _services[node] = new ServiceEntry(node, selector);
          else
            _services.Remove(node);
        }
      }
    }

    public void UnRegisterService(INetworkNode node)
    {
      lock (_services)
      {
        _services.Remove(node);
      }
    }

    public INetworkNode QueryService(Message message)
    {
      lock (_services)
      {
        // When several selectors accept the message, the first match in dictionary enumeration
        // order wins, and that order is not guaranteed to follow registration order.
        return _services.Values.Where(s => s.Selector(message)).Select(s => s.Node).FirstOrDefault();
      }
    }

    public override IEnumerable<Message> Transact(Message message)
    {
      var response = null as IEnumerable<Message>;
      var service = QueryService(message);

      if (service != null)
        response = service.Transact(message);
      else
        response = base.Transact(message);

      return response;
    }

    private class ServiceEntry
    {
      public INetworkNode Node { get; }
      public Func<Message, bool> Selector { get; }
      
      public ServiceEntry(INetworkNode node, Func<Message, bool> selector)
      {
        Node = node; Selector = selector;
      }
    }
  }
}
