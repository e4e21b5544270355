// Stand-in for the engine, which drives a device and is not rebuilt here: each call
// only logs its own name through a logger from the factory the service hands in.
using Microsoft.Extensions.Logging;

namespace NetLimiter
{
    public static class Logging
    {
        public static ILoggerFactory LoggerFactory { get; set; }
    }
}

namespace NetLimiter.Runtime
{
    public static class NLServiceControl
    {
        public static void Install() { Log(nameof(Install)); }
        public static void Create() { Log(nameof(Create)); }
        public static void Start() { Log(nameof(Start)); }
        public static void Stop() { Log(nameof(Stop)); }
        public static void Destroy() { Log(nameof(Destroy)); }

        private static void Log(string call)
        {
            Logging.LoggerFactory.CreateLogger(typeof(NLServiceControl).FullName).LogInformation("NLServiceControl." + call);
        }
    }
}
