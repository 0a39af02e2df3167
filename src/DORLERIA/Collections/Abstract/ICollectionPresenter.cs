/*
 * Declares an internal presenter that combines collection creation from ICollectionFactory with
 * service lookup from IServiceProvider, exposes the manifest cache, and accepts change notices
 * that pair a collection entry with its ChangeSet.
 */
using DORLERIA.FileSystems;
using DORLERIA.Messages;
using DORLERIA.Security;
using System;
using System.Collections.Concurrent;
using Security.Context;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using System.Dynamic;
using DORLERIA.Publications.Data;
using DORLERIA.Collections;
using DORLERIA.Collections.Data;
using DORLERIA.Collections.Inventory;
using DORLERIA.Changes;
using DORLERIA;
using DORLERIA.Collections.Abstract;

namespace DORLERIA.Collections.Abstract {
  internal interface ICollectionPresenter : ICollectionFactory, IServiceProvider {
    IManifestCache ManifestCache { get; }
    void NotifyChange(CollectionEntry entry, ChangeSet cset);
  }
}
