// Stand-in for the maker's Jaltelio.Common.Utils.Logging library: named loggers on the real NLog,
// each writing to logs/<group>/<category>/<file>.log beside the program.
using NLog;
using NLog.Config;
using NLog.Targets;

namespace Jaltelio.Common.Utils.Logging
{
    public static class NLogHelper
    {
        private static readonly object Sync = new object();

        public static ILogger CreateOrGetMultiLogger(string name, string group, string category, string file, string layoutName)
        {
            lock (Sync)
            {
                var config = LogManager.Configuration ?? new LoggingConfiguration();
                var targetName = group + "_" + category + "_" + file;
                if (config.FindTargetByName(targetName) == null)
                {
                    var target = new FileTarget(targetName)
                    {
                        FileName = "${basedir}/logs/" + group + "/" + category + "/" + file + ".log",
                        Layout = "${longdate} [" + layoutName + "] ${logger} ${message}"
                    };
                    config.AddTarget(target);
                    config.AddRule(LogLevel.Trace, LogLevel.Fatal, target, name);
                    LogManager.Configuration = config;
                }
                return LogManager.GetLogger(name);
            }
        }
    }
}
