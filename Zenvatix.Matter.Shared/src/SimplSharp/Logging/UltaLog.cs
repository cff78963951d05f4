/*
 * Sends formatted log text to the Crestron error log, or to a delegate the caller supplies, with a
 * "Zenvatix" prefix before the module and method names. All methods share one helper that formats
 * only when arguments are given. The two debug paths add "Debug" to the prefix.
 */
using Crestron.SimplSharp;
using System;

namespace Zenvatix.SimplSharp.Logging
{
    internal static class UltaLog
    {
        private static string SanitiseMessage(string message, params object[] args)
        {
            // With no arguments the text is returned untouched, so a message with literal braces
            // logs as it is instead of going through string.Format.
            if (args.Length == 0)
                return message;

            return string.Format(message, args);
        }
        public static void CcdLog(Action<string> logger, string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = SanitiseMessage(fmt, args);
            // The destination is whatever delegate the caller passes, so the same call can write
            // to different sinks.
            logger($"Zenvatix Debug:{module} - {methodId}: {sanitised}");
        }
        public static void SimplLog(bool debug, string module, string methodId, string fmt, params object[] args)
        {
            // Nothing is formatted or written when debug is false, so callers can switch tracing
            // off with a flag.
            if (!debug)
                return;

            string sanitised = SanitiseMessage(fmt, args);
            ErrorLog.Notice($"Zenvatix Debug:{module} - {methodId}: {sanitised}");
        }

        public static void Error(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = SanitiseMessage(fmt, args);
            ErrorLog.Error($"Zenvatix:{module} - {methodId}: {sanitised}");
        }

        public static void Warn(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = SanitiseMessage(fmt, args);
            ErrorLog.Warn($"Zenvatix:{module} - {methodId}: {sanitised}");
        }

        public static void Notice(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = SanitiseMessage(fmt, args);
            ErrorLog.Notice($"Zenvatix:{module} - {methodId}: {sanitised}");
        }

        public static void Debug(string module, string methodId, string fmt, params object[] args)
        {
        }
    }
}
