using System;


namespace Common
{
	public enum ObjectFactoryMode
	{
		/// <summary>
		/// Object management creates a new instance for any request
		/// </summary>
		MultipleInstance,
		/// <summary>
		/// Indicates that the factory object manages a single 
		/// instance of the object for all requests
		/// </summary>
		SingletonInstance,
		/// <summary>
		/// Indicates that the factory object manages startup and 
		/// shutdown of an instance that is managed thread-wise,
		/// using TLS, for example
		/// </summary>
		InstanceProperty
	}
}
