/*
 * Supplies a database connection through the System.Data IDbConnection interface.
 */
using System.Data;

namespace Common.Data
{
    public interface IDbConnectionFactory
    {
        IDbConnection GetConnection();
    }
}
