namespace Security.Extensions
{
    using Common;
    using Security.Interfaces;
    using Security.Interfaces.KeyStores;

    public static class IKeyStoreProviderExtensions
    {
        /// <summary>
        /// query keystore provider's infrastructure for keys with attribute.
        /// </summary>
        public static Key[] GetKeysWithAttribute(this IKeyStoreProvider ksp, KeyAttribute attr)
        {
            // Both helpers resolve the service on every call; nothing is cached between calls.
            return ksp.GetService<IKeyStoreInfo>()
                .GetKeysWithAttribute(attr);
        }
        /// <summary>
        /// read attribute, by calling to [IKeyStoreAttributes].
        /// </summary>
        public static byte[] GetKeyAttribute(this IKeyStoreProvider ksp, Key kin, KeyAttribute attr)
        {
            return ksp.GetService<IKeyStoreAttributes>()
                .GetKeyAttribute(kin, attr);
        }
    }
}
