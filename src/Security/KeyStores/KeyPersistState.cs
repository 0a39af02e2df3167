/*
 * Base of the persist states; ToString reports the concrete state's type name.
 */
namespace Security.KeyStores {
  public abstract class KeyPersistState {
    public override string ToString() { return this.GetType().Name; }

    protected KeyPersistState() { }
  }
}
