using System.Text;

namespace midaLio
{
    /// <summary>
    /// Represents Http Response
    /// </summary>
    public sealed class ApiResponse
    {
        private int _statusCode;
        private string _statusText;
        private string _errorMessage;
        private byte[] _body;

        /// <summary>
        /// Initializes a new instance of the <see cref="ApiResponse"/> class.
        /// </summary>
        /// <param name="statusCode">The status code parameter.</param>
        /// <param name="statusText">The status text parameter.</param>
        /// <param name="errorMessage">The error message parameter.</param>
        /// <param name="body">The body parameter.</param>
        private ApiResponse(int statusCode, string statusText, string errorMessage, byte[]? body)
        {
            SetStatusCode(statusCode);
            SetStatusText(statusText);
            SetErrorMessage(errorMessage);
            SetBody(body ?? []);
        }

        private static readonly Encoding CharsetUtf8 = new UTF8Encoding(false);

        /// <summary>
        /// Gets the status code.
        /// </summary>
        public int GetStatusCode()
        {
            return _statusCode;
        }

        private void SetStatusCode(int value)
        {
            _statusCode = value;
        }

        /// <summary>
        /// Gets the status text.
        /// </summary>
        public string GetStatusText()
        {
            return _statusText;
        }

        private void SetStatusText(string value)
        {
            _statusText = value;
        }

        /// <summary>
        /// Gets the error message.
        /// </summary>
        public string GetErrorMessage()
        {
            return _errorMessage;
        }

        private void SetErrorMessage(string value)
        {
            _errorMessage = value;
        }

        /// <summary>
        /// Gets the body.
        /// </summary>
        public byte[] GetBody()
        {
            return _body;
        }

        private void SetBody(byte[] value)
        {
            _body = value;
        }

        /// <summary>
        /// Performs the ok operation.
        /// </summary>
        /// <param name="body">The body parameter.</param>
        /// <returns>The resulting ok value.</returns>
        public static ApiResponse CreateOk(string body)
        {
            return new ApiResponse(200, StringCipher.Decode("PhQ="), StringCipher.Decode(""), CharsetUtf8.GetBytes(body));
        }

        /// <summary>
        /// Performs the signed ok operation.
        /// </summary>
        /// <param name="body">The body parameter.</param>
        /// <returns>The resulting signed ok value.</returns>
        public static ApiResponse CreateSignedOk(string body)
        {
            return new ApiResponse(200, StringCipher.Decode("PhQ="), StringCipher.Decode("EC9xDyjd7N8YMG9MK83ixUp/YgsgzP7OBWJ0FyeTtQ=="), CharsetUtf8.GetBytes(body));
        }

        /// <summary>
        /// Creates a response with the given status.
        /// </summary>
        /// <param name="statusCode">The status code parameter.</param>
        /// <param name="statusText">The status text parameter.</param>
        /// <param name="body">The body parameter.</param>
        /// <returns>The resulting response.</returns>
        public static ApiResponse CreateStatus(int statusCode, string statusText, string body)
        {
            return new ApiResponse(statusCode, statusText, StringCipher.Decode(""), CharsetUtf8.GetBytes(body));
        }

        /// <summary>
        /// Performs the not found.
        /// </summary>
        /// <returns>The resulting not found value.</returns>
        public static ApiResponse CreateNotFound()
        {
            return CreateStatus(404, StringCipher.Decode(""), StringCipher.Decode("PzB1QyfR+MUV"));
        }

        /// <summary>
        /// Converts the instance to an array.
        /// </summary>
        /// <returns>The resulting to array value.</returns>
        public byte[] ToBytes()
        {
            var headerBuilder = new StringBuilder();

            headerBuilder.Append(StringCipher.Decode("OQtVM26Po5pR")).Append(GetStatusCode()).Append(StringCipher.Decode("UQ==")).Append(GetStatusText()).Append(StringCipher.Decode("fFU="));
            headerBuilder.Append(StringCipher.Decode("")).Append(GetErrorMessage()).Append(StringCipher.Decode("fFU="));
            headerBuilder.Append(StringCipher.Decode("MjBvFyTQ+YY9Om8ENda3iw==")).Append(GetBody().Length).Append(StringCipher.Decode("fFU="));
            headerBuilder.Append(StringCipher.Decode(""));
            headerBuilder.Append(StringCipher.Decode(""));
            headerBuilder.Append(StringCipher.Decode("fFU="));

            var headerBytes = CharsetUtf8.GetBytes(headerBuilder.ToString());

            var result = new byte[headerBytes.Length + GetBody().Length];

            Buffer.BlockCopy(headerBytes, 0, result, 0, headerBytes.Length);
            Buffer.BlockCopy(GetBody(), 0, result, headerBytes.Length, GetBody().Length);

            return result;
        }
    }
}
