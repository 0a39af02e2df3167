/*
 * Tests configuration parameters that are loaded from an appSettings file and then overridden by
 * command-line values. It also checks the derived data directory and connection string and the
 * save-and-reload round trip. A second test covers how RetentionAggregator turns requested
 * policies into changes against the policies already stored.
 */
using System.Collections.Specialized;
using DRATAVEL.Configuration;
using DRATAVEL.Converters;
using DRATAVEL.Data;
using DRATAVEL.Security;
using DRATAVEL.SQL;
using Xunit;

namespace core.tests.DRATAVEL;

public class DRATAVELConfigurationTests
{
    [Fact]
    public void ParametersReadFromDefaultConfigAndOverriddenByProperty()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var file = Path.Combine(dir, "default.config");
            File.WriteAllText(file,
                "<configuration><appSettings>" +
                "<add key=\"RepositoryName\" value=\"repo1\"/>" +
                "<add key=\"RepositoryLocalHttpPort\" value=\"4712\"/>" +
                "<add key=\"DataDirectory\" value=\"data\"/>" +
                "<add key=\"DatabaseCatalogName\" value=\"CUBE\"/>" +
                "<add key=\"Unknown\" value=\"x\"/>" +
                "</appSettings></configuration>");

            // The unknown key is ignored rather than refused.
            var p = ConfigurationHelper.LoadConfigurationParameters(file);
            Assert.Equal("repo1", p.RepositoryName);
            // A member with no key in the file stays null.
            Assert.Null(p.ServiceName);

            // -p RepositoryLocalHttpPort=4713 over the file, the working directory from -d
            ConfigurationHelper.Apply(p, new NameValueCollection { { "RepositoryLocalHttpPort", "4713" }, { "WorkingDirectory", dir } });
            Assert.Equal("4713", p.RepositoryLocalHttpPort);
            Assert.Equal("repo1", p.RepositoryName);
            // The relative DataDirectory "data" resolves against WorkingDirectory, which comes
            // from the overrides.
            Assert.Equal(Path.Combine(dir, "data"), p.GetDataDirectory());
            // Data Source is the data directory plus "Database", and Initial Catalog comes from
            // DatabaseCatalogName.
            Assert.Equal($"Provider=VDB;Data Source={Path.Combine(dir, "data", "Database")};Initial Catalog=CUBE", p.GetConnectionString());

            // the setup writes the file back; members without value are left out
            ConfigurationHelper.SaveConfigurationParameters(file, p);
            var q = ConfigurationHelper.LoadConfigurationParameters(file);
            Assert.Equal("4713", q.RepositoryLocalHttpPort);
            Assert.Equal("CUBE", q.DatabaseCatalogName);
            // Because null members are not written, the reloaded ServiceName is still null rather
            // than an empty string.
            Assert.Null(q.ServiceName);

            Assert.Throws<FileNotFoundException>(() => ConfigurationHelper.LoadConfigurationParameters(Path.Combine(dir, "other.config")));
            // With required false, a missing file yields empty parameters instead of throwing
            // FileNotFoundException.
            Assert.Null(ConfigurationHelper.LoadConfigurationParameters(Path.Combine(dir, "other.config"), required: false).RepositoryName);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void RequestedPoliciesMatchStoredPoliciesByOwnerAndGroup()
    {
        var ticket = new AuthorizationTicket { UserName = "alice" };
        var existing = new[] { new RetentionStatus { PolicyOwner = "alice", StorageGroup = "G1" } };
        var requested = new List<RetentionParameters>
        {
            new() { PolicyName = "G1" },                                            // retained already
            new() { PolicyName = "bob:G2" },                                        // someone else's group
            new() { PolicyName = "alice:G1", ActionCode = RetentionAction.Unretain },
        };

        // "G1" has no owner, so it takes the ticket's user and becomes alice:G1, which is already
        // retained and is dropped. "bob:G2" is new and gets the default Retain. "alice:G1" with
        // Unretain changes the state, so it is kept.
        var changes = RetentionAggregator.Aggregate(existing, requested, ticket, RetentionAction.Retain).ToList();

        Assert.Equal(["bob:G2", "alice:G1"], changes.Select(c => c.PolicyName));
        Assert.Equal([RetentionAction.Retain, RetentionAction.Unretain], changes.Select(c => c.ActionCode));
        // With no requests, the result is a single entry for the user's own policy with an empty
        // group.
        Assert.Equal("alice:", RetentionAggregator.ValidateParameters(null, ticket).Single().PolicyName);

        PolicyNameConverter.ExtractPolicyName("alice", "bob:G2", out var owner, out var group);
        // An owner written into the name wins over the user passed in.
        Assert.Equal(("bob", "G2"), (owner, group));
    }
}
