/*
 * Checks that a trust pivot returns the newest info even when that info is added after an earlier
 * read. Info builds each TrustPidInfo from proxy stubs of a manifest and a manifest entry. The two
 * infos differ only in the time of the directory element that serves as the entry's Self.
 */
using System.Reflection;
using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Security;
using DORLERIA.Security.Trust;
using Xunit;

namespace core.tests.DORLERIA;

public class TrustPivotTests
{
    public class Stub : DispatchProxy
    {
        public readonly Dictionary<string, object> Values = new();

        /// <summary>
        /// Property getters are looked up by their accessor names, such as get_Manifest; any member
        /// not set returns its type's default.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args) =>
            Values.TryGetValue(method.Name, out var value) ? value
            : method.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    private static TrustPidInfo Info(DateTime time)
    {
        var manifest = DispatchProxy.Create<IPublicationManifest, Stub>();
        ((Stub)(object)manifest).Values["get_PublicationIdentifier"] = "alice";
        var entry = DispatchProxy.Create<IManifestEntry, Stub>();
        ((Stub)(object)entry).Values["get_Manifest"] = manifest;
        ((Stub)(object)entry).Values["get_Self"] = ChangeSetFactory.Directory("alice", time);
        return TrustPidInfo.Create(entry);
    }

    [Fact]
    public async Task NewerInfoAddedAfterAReadIsReturnedByTheNextRead()
    {
        var pivot = new TrustPivot(new TrustPidEntry(null, "alice"), TrustRelation.User);
        var older = Info(new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc));
        var newer = Info(new DateTime(2024, 2, 1, 0, 0, 0, DateTimeKind.Utc));

        pivot.Add(older);
        Assert.Same(older, await pivot.GetCurrent());

        // Adding the later info must report true.
        Assert.True(pivot.Add(newer));
        Assert.Same(newer, await pivot.GetCurrent());
        // Awaiting Current gives the same newer info as GetCurrent.
        Assert.Same(newer, await pivot.Current);
    }
}
