// Stand-in for CoreLib's Windows service helper: ServiceFactory.Create either installs the
// configured service (when the command line holds "install") or runs it under the service host.
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;
using System.ServiceProcess;

namespace CoreLib.WindowsService
{
    public class ServiceConfig
    {
        internal string Name, Description, DisplayName;
        internal Action StartAction, StopAction;
        internal Action<ServiceConfig> AfterInstall;
        internal ServiceStartMode StartMode;

        public void WithName(string name) { Name = name; }
        public void WithDescription(string description) { Description = description; }
        public void WithDisplayName(string displayName) { DisplayName = displayName; }
        public void WithStartAction(Action action) { StartAction = action; }
        public void WithStopAction(Action action) { StopAction = action; }
        public void OnAfterInstall(Action<ServiceConfig> action) { AfterInstall = action; }
        public void WithServiceStartMode(ServiceStartMode mode) { StartMode = mode; }
    }

    public static class ServiceFactory
    {
        public static void Create(Action<ServiceConfig> configure)
        {
            var config = new ServiceConfig();
            configure(config);
            var logger = LogManager.Instance.GetLogger("CoreLib.WindowsService.ServiceFactory");

            if (Array.IndexOf(Environment.GetCommandLineArgs(), "install", 1) > 0)
            {
                logger.LogInformation("Installing service {0}", config.Name);
                var installer = new TransactedInstaller();
                installer.Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
                installer.Installers.Add(new ServiceInstaller
                {
                    ServiceName = config.Name,
                    DisplayName = config.DisplayName,
                    Description = config.Description,
                    StartType = config.StartMode,
                });
                installer.Context = new InstallContext(null,
                    new[] { "/assemblypath=" + Assembly.GetEntryAssembly().Location });
                installer.Install(new Hashtable());
                config.AfterInstall(config);
                return;
            }

            logger.LogInformation("Running service {0}", config.Name);
            ServiceBase.Run(new ConfiguredService(config));
        }

        private class ConfiguredService : ServiceBase
        {
            private readonly ServiceConfig _config;

            public ConfiguredService(ServiceConfig config)
            {
                _config = config;
                ServiceName = config.Name;
            }

            protected override void OnStart(string[] args) { _config.StartAction(); }

            protected override void OnStop() { _config.StopAction(); }
        }
    }
}
