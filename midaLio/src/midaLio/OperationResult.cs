/*
 * Immutable result value carrying a success flag, a message and an optional detail. Success keeps
 * the detail it is given, and Failure always leaves the detail null. A default instance reads as a
 * failure with a null message.
 */
namespace midaLio
{
    public readonly struct OperationResult
    {
        private readonly bool _isSuccess;
        private readonly string _message;

        private readonly string _detail;

        private OperationResult(bool isSuccess, string message, string detail)
        {
            this._isSuccess = isSuccess;
            this._message = message;
            this._detail = detail;
        }

        public bool IsSuccess()
        {
            return this._isSuccess;
        }

        public string Message
        {
            get { return this._message; }
        }

        public string GetDetail()
        {
            return this._detail;
        }

        public static OperationResult Success(string message, string detail)
        {
            return new OperationResult(true, message, detail);
        }

        public static OperationResult Failure(string message)
        {
            return new OperationResult(false, message, null);
        }
    }
}
