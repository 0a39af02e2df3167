using System;
using System.Collections.Generic;
using System.Linq;

using BRIVOTEC.Infrastructure.Events;

namespace BRIVOTEC.Infrastructure {
	/// <summary>
	/// Provides for a registry of components and their availability on the current network node.
	/// </summary>
	public class ComponentRegistry {
		/// <summary>
		/// Access to the singleton instance.
		/// </summary>
		static readonly Lazy<ComponentRegistry> _instance =
		new Lazy<ComponentRegistry>(()=>new ComponentRegistry());

		/// <summary>
		/// Gets the current instance.
		/// </summary>
		/// <value>
		/// The current instance.
		/// </value>
		public static ComponentRegistry Instance { get { return _instance.Value; }}

		/// <summary>
		/// Content of the registry.
		/// </summary>
		readonly HashSet<object> _components;

		/// <summary>
		/// Occurs when [component added].
		/// </summary>
		public event ComponentRegistryEventHandler ComponentAdded;
		/// <summary>
		/// Occurs when [component removed].
		/// </summary>
		public event ComponentRegistryEventHandler ComponentRemoved;

		/// <summary>
		/// Prevents a default instance of the <see cref="ComponentRegistry"/> class from being created.
		/// </summary>
		private ComponentRegistry() {
			_components = new HashSet<object>();
		}

		/// <summary>
		/// Gets the registered components.
		/// </summary>
		/// <returns>A snapshot of the registered components.</returns>
		public IEnumerable<object> GetComponents() {
			// The list copy is made under the lock, so callers can enumerate it while others
			// register or unregister.
			lock (_components) {
				return _components.ToList();
			}
		}

		/// <summary>
		/// Registers the specified component.
		/// </summary>
		/// <param name="component">The component.</param>
		public void Register(object component) {
			// The event is raised outside the lock, so handlers may call back into the registry
			// without deadlocking. Duplicate adds and removes of absent components raise nothing.
			Action action = delegate { };
			lock (_components) {
				if (_components.Add(component)) {
					action = delegate {
						if (ComponentAdded != null) {
							ComponentAdded(this, new ComponentRegistryEventArgs(component, ComponentRegistryEventCode.Added));
						}
					};
				}
			}
			action();
		}

		/// <summary>
		/// Removes the specified component.
		/// </summary>
		/// <param name="component">The component.</param>
		public void UnRegister(object component) {
			Action action = delegate { };
			lock (_components) {
				if (_components.Remove(component)) {
					action = delegate {
						if (ComponentRemoved != null) {
							ComponentRemoved(this, new ComponentRegistryEventArgs(component, ComponentRegistryEventCode.Removed));
						}
					};
				}
			}
			action();
		}
	}
}
