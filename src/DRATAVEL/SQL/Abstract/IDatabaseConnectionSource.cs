using System;
using System.Data;


namespace DRATAVEL.SQL.Abstract
{
    /// <summary>
    /// Interface to class that can create database connections
    /// </summary>
    public interface IDatabaseConnectionSource
    {
        /// <summary>
        /// Each call may return a new connection, which the caller owns.
        /// </summary>
        Func<IDbConnection> ConnectionFactory { get; }
    }
}
