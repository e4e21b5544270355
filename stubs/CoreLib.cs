// Stand-in for CoreLib's logging hook, message loop and process helper: only the members the
// service calls. The message loop has no window messages to pump here; it only logs.
using System;
using System.Security.Principal;

namespace CoreLib
{
    public interface ILogger
    {
        void LogCritical(Exception ex, string format, params object[] args);
        void LogCritical(string format, params object[] args);
        void LogDebug(Exception ex, string format, params object[] args);
        void LogDebug(string format, params object[] args);
        void LogError(Exception ex, string format, params object[] args);
        void LogError(string format, params object[] args);
        void LogInformation(Exception ex, string format, params object[] args);
        void LogInformation(string format, params object[] args);
        void LogTrace(Exception ex, string format, params object[] args);
        void LogTrace(string format, params object[] args);
        void LogWarning(Exception ex, string format, params object[] args);
        void LogWarning(string format, params object[] args);
    }

    public interface ILogManager
    {
        ILogger GetLogger(string loggerName);
    }

    public static class LogManager
    {
        public static ILogManager Instance { get; set; }
    }

    public static class MessageLoop
    {
        public static void Start()
        {
            LogManager.Instance.GetLogger("CoreLib.MessageLoop").LogInformation("Message loop started");
        }

        public static void Stop()
        {
            LogManager.Instance.GetLogger("CoreLib.MessageLoop").LogInformation("Message loop stopped");
        }
    }
}

namespace CoreLib.Process
{
    public static class ProcessHelper
    {
        public static bool IsAdmin()
        {
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
