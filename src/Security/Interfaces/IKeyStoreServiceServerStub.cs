/*
 * Server-side stub that turns one key store ServiceRequest into a ServiceResponse per Transact
 * call.
 */
using Security;
using Security.Serialization;

namespace Security.Interfaces {
    public interface  IKeyStoreServiceServerStub {
        ServiceResponse Transact (ServiceRequest request);
    }
}
