/*
 * Defines a logging contract with four levelled methods and one raw line writer, leaving
 * formatting and destination to each implementer.
 */
namespace Zenvatix.Matter.Shared
{
    /// <summary>
    /// 日志输出接口 —— Shared 不依赖具体的 UI 类型。
    /// </summary>
    public interface ILogSink
    {
        /// <summary>
        /// The levelled methods share one signature: a module tag, a method identifier, then a
        /// format string with its arguments.
        /// </summary>
        void Info   (string module, string methodId, string fmt, params object[] args);
        void Warning(string module, string methodId, string fmt, params object[] args);
        void Error  (string module, string methodId, string fmt, params object[] args);
        void Debug  (string module, string methodId, string fmt, params object[] args);
        /// <summary>
        /// Takes a finished message with no module, method or level.
        /// </summary>
        void WriteLine(string message);
    }
}
