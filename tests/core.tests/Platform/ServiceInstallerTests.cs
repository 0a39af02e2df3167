using Platform.Services;
using Xunit;

namespace core.tests.Platform;

public class ServiceInstallerTests
{
    [Fact]
    public void InstalledServiceStartsStopsAndGoesAway()
    {
        var name = "test-" + Guid.NewGuid().ToString("N");
        var installer = ServiceInstallerFactory.GetServiceInstaller();
        Assert.False(installer.QueryStatus(name).IsInstalled);

        installer.InstallService("/bin/sleep 30", name, "test service");
        try
        {
            var status = installer.QueryStatus(name);
            Assert.True(status.IsInstalled);
            Assert.False(status.IsRunning);

            installer.StartService(name);
            Assert.True(ServiceInstallerFactory.GetServiceInstaller().QueryStatus(name).IsRunning);
            Assert.Throws<InvalidOperationException>(() => installer.StartService(name));

            installer.StopService(name, 10);
            status = installer.QueryStatus(name);
            Assert.True(status.IsInstalled);
            Assert.False(status.IsRunning);
        }
        finally
        {
            installer.UnInstallService(name);
        }
        Assert.False(installer.QueryStatus(name).IsInstalled);
        Assert.Throws<InvalidOperationException>(() => installer.StartService(name));
    }
}
