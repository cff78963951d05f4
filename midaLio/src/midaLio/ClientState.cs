namespace midaLio
{
    /// <summary>
    /// Holds a client's credentials, headers and cookies.
    /// </summary>
    public sealed class ClientState
    {
        private string? _userName;
        private string? _password;
        private readonly Dictionary<string, string?> _headers = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string?> _cookies = new(StringComparer.OrdinalIgnoreCase);
        private byte[]? _salt;

        /// <summary>
        /// Gets the user name.
        /// </summary>
        public string? GetUserName()
        {
            return _userName;
        }

        /// <summary>
        /// Sets the user name.
        /// </summary>
        public void SetUserName(string? value)
        {
            _userName = value;
        }

        /// <summary>
        /// Gets the password.
        /// </summary>
        public string? GetPassword()
        {
            return _password;
        }

        /// <summary>
        /// Sets the password.
        /// </summary>
        public void SetPassword(string? value)
        {
            _password = value;
        }

        /// <summary>
        /// Gets the headers.
        /// </summary>
        public Dictionary<string, string?> GetHeaders()
        {
            return _headers;
        }

        /// <summary>
        /// Gets the cookies.
        /// </summary>
        public Dictionary<string, string?> GetCookies()
        {
            return _cookies;
        }

        /// <summary>
        /// Gets the salt.
        /// </summary>
        public byte[]? GetSalt()
        {
            return _salt;
        }

        /// <summary>
        /// Sets the salt.
        /// </summary>
        /// <param name="value">The binary value.</param>
        public void SetSalt(byte[]? value)
        {
            _salt = value;
        } 

        /// <summary>
        /// Gets a header as an int.
        /// </summary>
        /// <param name="key">The header name.</param>
        /// <param name="defaultValue">The value returned when the header is missing or not a number.</param>
        /// <returns>The resulting int value.</returns>
        public int GetIntOrDefault(string key, int defaultValue)
        {
            if (!GetHeaders().TryGetValue(key, out var text) || !int.TryParse(text, out int number))
            {
                return defaultValue;
            }

            return number;
        }
    }
}
