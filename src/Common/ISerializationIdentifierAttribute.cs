using System;


namespace Common
{
    /// <summary>
    /// Interface to serialization token element discriminator
    /// </summary>
	public interface ISerializationIdentifierAttribute
	{
        /// <summary>
        /// Serialization tag
        /// </summary>
		int Tag { get; }
        /// <summary>
        /// reification number 
        /// </summary>
		long Number { get; }
        /// <summary>
        /// S-ID expressed as a Guid
        /// </summary>
		Guid Guid { get; }
        /// <summary>
        /// True ig guid descriptor should be applied, false for numeric constant descriptor
        /// </summary>
		bool IsGuid { get; }
        /// <summary>
        /// True if, and only if, this serialization identifier has toplevel visibility; typically in a call context
        /// </summary>
		bool IsTopLevel { get; }
        /// <summary>
        /// Qualified realm domain 
        /// </summary>
		string Realm { get; }
    }
}
