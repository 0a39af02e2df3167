/*
 * Checks that, once the assemblies are loaded and the factories installed, an interface marked
 * [ObjectFactory] is created from its implementing class. It also checks that a type resolves from
 * its trailing namespace and class name, and that an unknown name gives null.
 */
using Common;
using Common.Diagnostics;
using Xunit;

namespace core.tests.Common;

[ObjectFactory]
public interface IGreeting
{
    string Text { get; }
}

public class Greeting : IGreeting
{
    public string Text => "hello";
}

public class ObjectFactorySetupTests
{
    [Fact]
    public void SetupInstallsFactoriesAndResolvesTypesByPartialName()
    {
        ObjectFactorySetup.LoadAssemblies(_ => true);
        ObjectFactorySetup.Install();

        Assert.Equal("hello", ObjectFactory.CreateInstance<IGreeting>().Text);
        Assert.True(PartialTypeResolver.TryResolve("Diagnostics.EventStateMachineWarningsTraceFlag", null, out var flag));
        Assert.Equal(typeof(EventStateMachineWarningsTraceFlag), flag);
        Assert.Null(PartialTypeResolver.Resolve("NoSuchTraceFlag4711"));
    }
}
