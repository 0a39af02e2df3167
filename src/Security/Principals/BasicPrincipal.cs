/*
 * A principal that carries only a name: it has no key ID, private key or certificate, its name is
 * untrusted unless a subclass overrides that, and it supports no properties.
 */
using System;

namespace Security.Principals
{
    class BasicPrincipal : ISecurityPrincipal, IServiceProvider
    {
        public string KeyID {
            get { return null; }
        }

		public string Name { get; private set; }

		public virtual bool IsTrustedName {
			get { return false; }
		}

		public bool HasPrivateKey {
			get { return false; }
		}

		public ICertificate Certificate {
			get { return null; }
		}

		public BasicPrincipal(string name) {
			this.Name = name;
		}

		public object GetProperty(string name)
		{
			throw new NotSupportedException();
		}

        public object GetService(Type stype)
        {
			// Serves only itself, for any type that its runtime type can be assigned to.
			if (stype.IsAssignableFrom(this.GetType()))
				return this;

			return null;
        }
    }
}
