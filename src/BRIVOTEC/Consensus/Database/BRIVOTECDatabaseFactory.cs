/*
 * Builds the database accessor behind the IBRIVOTECDA interface, either from a connection string
 * through DRATAVELDatabaseFactory or from a caller-supplied connection factory with an optional
 * notification sink.
 */
using BRIVOTEC.Consensus.Database.Abstract;
using DRATAVEL.Security;
using DRATAVEL.SQL;
using DRATAVEL.Network;
using Common.Data;
using System.Data;

namespace BRIVOTEC.Consensus.Database
{
    public class BRIVOTECDatabaseFactory
	{
		public static IBRIVOTECDA CreateDatabase(string connectionstring, IAuthorizationTicket ticket)
		{
            // This variant passes no notification sink, so the accessor's sink is null.
            return new BRIVOTECDatabaseAccessor(new DRATAVELDatabaseFactory(connectionstring).GetConnection, ticket);
        }//CreateDatabase

        public static IBRIVOTECDA CreateDatabase(Func<IDbConnection> dbfac, IAuthorizationTicket ticket, INotificationManager? notifysink)
        {
            return new BRIVOTECDatabaseAccessor(dbfac, ticket, notifysink);
        }//CreateDatabase
    }//class BRIVOTECDatabaseFactory
}
