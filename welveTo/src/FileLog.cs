/*
 * Wraps a log4net logger for one type behind the ILogger interface. Debug and Info messages can be
 * written inline or handed to a background task, and each path chooses plain or formatted output
 * by whether args is null. Error messages are only written inline. Flush pushes out events held by
 * buffering appenders across the whole log4net repository, not just this logger.
 */
using log4net;
using log4net.Appender;
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace welveTo
{
    public class FileLog : ILogger
    {
        private ILog log;

        public FileLog(Type type)
        {
            log = LogManager.GetLogger(type);
        }

        /// <summary>
        /// Reports the most verbose level enabled. log4net levels nest, so the first true check
        /// from DEBUG down to FATAL is the threshold, and NONE means all are off.
        /// </summary>
        public string Level =>
            log.IsDebugEnabled ? "DEBUG" :
            log.IsInfoEnabled ? "INFO" : 
            log.IsWarnEnabled ? "WARN" :
            log.IsErrorEnabled ? "ERROR" :
            log.IsFatalEnabled ? "FATAL" : "NONE";

        public void Debug(string format, params object[] args)
        {
            InternalDebug(false, format, args);
        }

        public Task Debug(bool isAsync, string format, params object[] args)
        {
            return InternalDebug(isAsync, format, args);
        }

        /// <summary>
        /// A params call with no extra arguments passes an empty array, not null, so the plain path
        /// is taken only when null is passed explicitly. The synchronous path returns null, so only
        /// the async overload's Task should be awaited. When debug output is off, the async path
        /// returns an already completed Task.WhenAll() instead of starting a task.
        /// </summary>
        private Task InternalDebug(bool isAsync, string format, object[] args)
        {
            if (args == null)
            {
                if (!isAsync)
                    log.Debug(format);
                if (isAsync)
                    return log.IsDebugEnabled ? Task.Factory.StartNew(() => { log.Debug(format); }) : Task.WhenAll();
            }
            else
            {
                if (!isAsync)
                    log.DebugFormat(format, args);
                if (isAsync)
                    return log.IsDebugEnabled ? Task.Factory.StartNew(() => { log.DebugFormat(format, args); }) : Task.WhenAll();
            }
            return null;
        }

        public void Debug(Exception ex)
        {
            log.DebugFormat("Method: {0}; Exception: {1}", ex.TargetSite?.Name, ex);
        }

        public void Error(string format, params object[] args)
        {
            if (args == null)
                log.Error(format);
            else
                log.ErrorFormat(format, args);
        }

        /// <summary>
        /// Writes the message first, then a second entry with the exception and the name of the
        /// method that threw it.
        /// </summary>
        public void Error(Exception ex, string format, params object[] args)
        {
            if (args == null)
                log.Error(format);
            else
                log.ErrorFormat(format, args);
            Error(ex);
        }

        public void Error(Exception ex)
        {
            // TargetSite can be null, in which case the method name is logged as empty text.
            log.ErrorFormat("Method: {0}; Exception: {1}", ex.TargetSite?.Name, ex);
        }

        public void Info(string format, params object[] args)
        {
            InternalInfo(false, format, args);
        }

        public Task Info(bool isAsync, string format, params object[] args)
        {
            return InternalInfo(isAsync, format, args);
        }

        /// <summary>
        /// Follows the same flow as InternalDebug, checking IsInfoEnabled before starting a
        /// background task.
        /// </summary>
        private Task InternalInfo(bool isAsync, string format, object[] args)
        {
            if (args == null)
            {
                if (!isAsync)
                    log.Info(format);
                if (isAsync)
                    return log.IsInfoEnabled ? Task.Factory.StartNew(() => { log.Info(format); }) : Task.WhenAll();
            }
            else
            {
                if (!isAsync)
                    log.InfoFormat(format, args);
                if (isAsync)
                    return log.IsInfoEnabled ? Task.Factory.StartNew(() => { log.InfoFormat(format, args); }) : Task.WhenAll();
            }
            return null;
        }

        public void Info(Exception ex)
        {
            log.InfoFormat("Method: {0}; Exception: {1}", ex.TargetSite?.Name, ex);
        }

        public void Flush() => FlushAll();

        /// <summary>
        /// Static, so any instance flushes every buffering appender in the default repository.
        /// Appenders not derived from BufferingAppenderSkeleton do not hold events and are skipped.
        /// </summary>
        public static void FlushAll()
        {
            var repo = LogManager.GetRepository();
            foreach (var app in repo.GetAppenders())
            {
                var buffered = app as BufferingAppenderSkeleton;
                if (!ReferenceEquals(buffered, null))
                    buffered.Flush();
            }
        }
    }
}
