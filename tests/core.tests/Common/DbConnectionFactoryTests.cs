/*
 * Tests that the connection factory picks the provider from the connection string's provider key
 * and passes on the string without that key.
 */
using System;
using System.Data;
using Common.Data;
using Xunit;

namespace core.tests.Common;

public class DbConnectionFactoryTests
{
    [Fact]
    public void ProviderKeyPicksTheProviderAndIsRemoved()
    {
        DbProviderDetector.DetectDrivers();
        string given = null;
        // The registered factory only records the string it is given.
        DbConnectionFactory.RegisterProvider("TESTDB", typeof(IDbConnection), null, cs => { given = cs; return null; });

        var binding = DbConnectionFactory.GetBinding("provider=testdb; Data Source=C:\\x=y.vdb ;Initial Catalog=shop;");
        binding.Factory();

        Assert.Equal("testdb", binding.Provider);
        // The key is removed, spaces around a value are trimmed, an '=' inside a value is kept and
        // the trailing ';' is dropped.
        Assert.Equal("Data Source=C:\\x=y.vdb;Initial Catalog=shop", given);
        // A string with no provider key resolves to MSSQL.
        Assert.Equal("MSSQL", DbConnectionFactory.GetBinding("Server=x;Database=y").Provider);
        // An unknown provider name throws.
        Assert.Throws<NotSupportedException>(() => DbConnectionFactory.GetBinding("Provider=none;Server=x"));
    }
}
