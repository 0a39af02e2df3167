namespace Common.Configuration
{
    using Common.Configuration;
    using Common.Data;
    using System;

    /// <summary>
    /// Class defines the common X.509 component.
    /// </summary>
    /// <seealso cref="ITypeSet" />
    internal class COMMON_X509_ComponentTypeSet
    {
        /// <summary>
        /// Unlike the other sets this array is per instance, and no member exposes it.
        /// </summary>
        private readonly Type[] _types =
        {
            typeof(Common.X509.CommonX509Methods),
            typeof(Common.X509.PublicKeySerializer),
        };
    }
}
