using System;

namespace BRIVOTEC.Infrastructure.Events {
	/// <summary>
	/// Defines the component registry event data.
	/// </summary>
	public class ComponentRegistryEventArgs : EventArgs {
		/// <summary>
		/// Specifies the type of event.
		/// </summary>
		public ComponentRegistryEventCode Code { get; }

		/// <summary>
		/// Specifies the component.
		/// </summary>
		public object Component { get; }

		/// <summary>
		/// Initializes the instance.
		/// </summary>
		/// <param name="component">The component.</param>
		/// <param name="code">The code.</param>
		public ComponentRegistryEventArgs(object component,
			ComponentRegistryEventCode code) {
			// Component and Code are read-only after construction, so every handler sees the same
			// values.
			Component = component;
			Code = code;
		}
	}
}
