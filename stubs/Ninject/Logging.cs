// Stand-in for Ninject.Extensions.Logging (no registry serves it): the injected ILogger, written
// through log4net as the log4net extension does.
using log4net;

namespace Ninject.Extensions.Logging
{
    public interface ILogger
    {
        string Name { get; }
        bool IsDebugEnabled { get; }
        void Debug(string format, params object[] args);
        void Info(string format, params object[] args);
        void Warn(string format, params object[] args);
        void Error(string format, params object[] args);
        void Error(Exception exception, string format, params object[] args);
        void Fatal(string format, params object[] args);
    }

    public interface ILoggerFactory
    {
        ILogger GetLogger(string name);
        ILogger GetLogger(Type type);
    }

    public class Log4NetLoggerFactory : ILoggerFactory
    {
        public ILogger GetLogger(string name) => new Log4NetLogger(LogManager.GetLogger(System.Reflection.Assembly.GetEntryAssembly() ?? typeof(Log4NetLogger).Assembly, name));

        public ILogger GetLogger(Type type) => GetLogger(type.FullName!);
    }

    public class Log4NetLogger : ILogger
    {
        private readonly ILog _log;

        public Log4NetLogger(ILog log) => _log = log;

        public string Name => _log.Logger.Name;
        public bool IsDebugEnabled => _log.IsDebugEnabled;

        private static string Format(string format, object[] args) => args.Length == 0 ? format : string.Format(format, args);

        public void Debug(string format, params object[] args) => _log.Debug(Format(format, args));
        public void Info(string format, params object[] args) => _log.Info(Format(format, args));
        public void Warn(string format, params object[] args) => _log.Warn(Format(format, args));
        public void Error(string format, params object[] args) => _log.Error(Format(format, args));
        public void Error(Exception exception, string format, params object[] args) => _log.Error(Format(format, args), exception);
        public void Fatal(string format, params object[] args) => _log.Fatal(Format(format, args));
    }
}
