/*
 * Checks the installers by reflection. Every type in the service assembly marked
 * RunInstaller(true) is created, and the child installers of all of them are gathered into one
 * array.
 */
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Linq;
using System.ServiceProcess;
using Xunit;

namespace DocopriAuthService.Tests {
    public class InstallerTests {
        [Fact]
        public void InstallsTheServiceUnderItsOwnNameAsLocalSystem() {
            Installer[] installers = typeof(CPAAuthService).Assembly.GetTypes()
                .Where(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false)
                             .Cast<RunInstallerAttribute>().Any(a => a.RunInstaller))
                .SelectMany(t => ((Installer)Activator.CreateInstance(t)).Installers.Cast<Installer>())
                .ToArray();

            // Assert.Single fails on none or on more than one, so the types together must give one
            // service installer and one process installer.
            ServiceInstaller service = Assert.Single(installers.OfType<ServiceInstaller>());
            ServiceProcessInstaller process = Assert.Single(installers.OfType<ServiceProcessInstaller>());
            // The installed name must match the service's own name.
            Assert.Equal(new CPAAuthService().ServiceName, service.ServiceName);
            Assert.Equal(ServiceAccount.LocalSystem, process.Account);
        }
    }
}
