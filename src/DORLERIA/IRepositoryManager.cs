/*
 * Declares the factory-marked manager that turns repository URIs into locators and stream
 * repositories, hands out readers and writers, lists known repositories, and exposes the local
 * stream cache.
 */
using DORLERIA.Streams.Abstract;
using DORLERIA.Repositories;
using DORLERIA.Security;
using Common;
using System.Collections.Generic;
using DORLERIA.Interfaces;
using DORLERIA.Streams;
using Security.Context;

namespace DORLERIA {
  [ObjectFactory]
  public interface IRepositoryManager {
    ILocalStreamRepository LocalStreamCache { get; }

    IRepositoryLocator GetRepositoryLocator(string uri);
    IStreamRepository GetStreamRepository(IRepositoryLocator locator, ISecurityContext security = null);
    IStreamRepository GetStreamRepository(string uri, ISecurityContext security = null);
    /// <summary>
    /// The binding source is optional and defaults to null.
    /// </summary>
    IRepositoryWriter GetWriter(IRepositoryBindingSource rbs = null);
    IRepositoryReader GetReader();
    IEnumerable<IRepositoryLocator> GetRepositories();
  }
}
