/*
 * Three boolean flags (AllowCreate, RefreshBinding, UnBind) that steer a replication bind request.
 */
namespace DORLERIA.Replication.Data
{
    public class ReplicationBindParameters
    {
        public bool AllowCreate;
        public bool RefreshBinding;
        public bool UnBind;
    }
}
