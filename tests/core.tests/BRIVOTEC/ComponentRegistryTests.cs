/*
 * The tests use the shared ComponentRegistry.Instance, so each one filters events to its own fresh
 * object. In finally, each unhooks its handler and unregisters the object, leaving the registry as
 * before for other tests. The first checks that Register lists the object, that UnRegister removes
 * it, and that the events arrive as Added then Removed. The second checks that a repeated Register
 * keeps one entry and raises nothing, and that of two UnRegister calls only the first raises an
 * event.
 */
using BRIVOTEC.Infrastructure;
using BRIVOTEC.Infrastructure.Events;
using Xunit;

namespace core.tests.BRIVOTEC;

public class ComponentRegistryTests
{
    [Fact]
    public void RegisterListsComponentAndUnRegisterRemovesIt()
    {
        var registry = ComponentRegistry.Instance;
        var component = new object();
        var codes = new List<ComponentRegistryEventCode>();
        ComponentRegistryEventHandler handler = (s, e) => { if (e.Component == component) codes.Add(e.Code); };
        registry.ComponentAdded += handler;
        registry.ComponentRemoved += handler;
        try
        {
            registry.Register(component);
            Assert.Contains(component, registry.GetComponents());

            registry.UnRegister(component);
            Assert.DoesNotContain(component, registry.GetComponents());

            Assert.Equal(new[] { ComponentRegistryEventCode.Added, ComponentRegistryEventCode.Removed }, codes);
        }
        finally
        {
            registry.ComponentAdded -= handler;
            registry.ComponentRemoved -= handler;
            registry.UnRegister(component);
        }
    }

    [Fact]
    public void DuplicateRegisterAndAbsentUnRegisterRaiseNothing()
    {
        var registry = ComponentRegistry.Instance;
        var component = new object();
        var count = 0;
        ComponentRegistryEventHandler handler = (s, e) => { if (e.Component == component) count++; };
        // The object is registered before the handler is hooked, so this first Added event is not
        // counted.
        registry.Register(component);
        registry.ComponentAdded += handler;
        registry.ComponentRemoved += handler;
        try
        {
            registry.Register(component);
            // A single matching entry shows that the repeated Register did not add the object
            // twice.
            Assert.Single(registry.GetComponents(), c => c == component);

            registry.UnRegister(component);
            registry.UnRegister(component);

            // Only the one real removal raised an event.
            Assert.Equal(1, count);
        }
        finally
        {
            registry.ComponentAdded -= handler;
            registry.ComponentRemoved -= handler;
            registry.UnRegister(component);
        }
    }
}
