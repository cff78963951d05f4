/*
 * Formats log lines and prints them to the console, each tagged with a level, a local timestamp,
 * and the caller's module and method names. Every level method formats its text with string.Format
 * and hands the finished line to one private writer, so changing where output goes touches only
 * that writer. A banner method prints framed text with no level or timestamp.
 */
using System;

namespace Zenvatix.Matter.Shared
{
    public static class Logger
    {
        private static void WriteLine(string message)
        {
            Console.WriteLine(message);
        }

        public static void Info(string module, string methodId, string fmt, params object[] args)
        {
            // The format is always treated as a composite format string, even with no arguments,
            // so literal braces in fmt must be doubled.
            string sanitised = string.Format(fmt, args);
            // For example, module "Matter/RetryPolicy", method "ExecuteAsync" and text "Done" give
            // "[INFO] <timestamp> - Matter/RetryPolicy : ExecuteAsync : Done".
            WriteLine($"[INFO] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {module} : {methodId} : {sanitised}");
        }

        public static void Warning(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = string.Format(fmt, args);
            WriteLine($"[WARN] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {module} : {methodId} : {sanitised}");
        }

        public static void Error(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = string.Format(fmt, args);
            WriteLine($"[ERROR] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {module} : {methodId} : {sanitised}");
        }

        public static void ClearLog(string message)
        {
            WriteLine("███████████████████████████████████████████████████████████");
            WriteLine("█                                                         █");
            // The message is joined by concatenation rather than formatted, so any braces in it
            // print as they are.
            WriteLine("          ░▒▓▓▒░   " + message + "   ░▒▓▓▒░        ");
            WriteLine("█                                                         █");
            WriteLine("███████████████████████████████████████████████████████████");
        }

        public static void Debug(string module, string methodId, string fmt, params object[] args)
        {
            string sanitised = string.Format(fmt, args);
            WriteLine($"[DEBUG] {DateTime.Now:yyyy-MM-dd HH:mm:ss} - {module} : {methodId} : {sanitised}");
        }
    }
}
