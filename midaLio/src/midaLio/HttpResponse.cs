/*
 * Immutable HTTP response built through static factories and turned into raw bytes by ToBytes.
 * Each factory encodes its text as UTF-8 without a byte order mark and fixes the status reason.
 * ToBytes writes a text header carrying the status code, content type, reason and body byte count,
 * closes it with fixed lines and a terminator, and appends the body bytes.
 */
#pragma warning disable 1591

using System;
using System.Linq;
using System.Text;

namespace midaLio
{
    public sealed class HttpResponse
    {
        #region MEMBERS

        private int _statusCode;
        private string _contentType;
        private string _statusReason;
        private byte[] _body;

        #endregion

        #region CONSTRUCTORS

        /// <summary>
        /// The setters are private, so the fields are set only here. A null body becomes an empty
        /// array, so ToBytes can always read a length.
        /// </summary>
        private HttpResponse(int statusCode, string contentType, string statusReason, byte[] body)
        {
            this.SetStatusCode(statusCode);
            this.SetContentType(contentType);
            this.SetStatusReason(statusReason);
            this.SetBody(body ?? Array.Empty<byte>());
        }

        #endregion
        #region METHODS

        /// <summary>
        /// Without a byte order mark, the header and body carry no extra leading bytes, and the
        /// length written into the header matches the body exactly.
        /// </summary>
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        public int GetStatusCode()
        {
            return this._statusCode;
        }
        private void SetStatusCode(int statusCode)
        {
            this._statusCode = statusCode;
        }

        public string GetContentType()
        {
            return this._contentType;
        }
        private void SetContentType(string contentType)
        {
            this._contentType = contentType;
        }

        public string GetStatusReason()
        {
            return this._statusReason;
        }
        private void SetStatusReason(string statusReason)
        {
            this._statusReason = statusReason;
        }

        public byte[] GetBody()
        {
            return this._body;
        }
        private void SetBody(byte[] body)
        {
            this._body = body;
        }

        public static HttpResponse CreateOk(string text)
        {
            return new HttpResponse(200, StringDecoder.Decode("5ag="), StringDecoder.Decode("\u000f"), Utf8NoBom.GetBytes(text));
        }

        public static HttpResponse CreateText(string text)
        {
            return new HttpResponse(200, StringDecoder.Decode("5ag="), StringDecoder.Decode("\u000f"), Utf8NoBom.GetBytes(text));
        }

        /// <summary>
        /// Only the status code and content type come from the caller. The reason text is fixed,
        /// and s becomes the body.
        /// </summary>
        public static HttpResponse Create(int status, string contentType, string s)
        {
            return new HttpResponse(status, contentType, StringDecoder.Decode("w"), Utf8NoBom.GetBytes(s));
        }

        public static HttpResponse CreateNotFound()
        {
            // Both decoded arguments go through Create, so the second one is the body text sent
            // with the 404.
            return HttpResponse.Create(404, StringDecoder.Decode("5Ixgejymte7O"), StringDecoder.Decode("5Ixgehymte7O"));
        }

        public byte[] ToBytes()
        {
            StringBuilder stringBuilder = new StringBuilder();
            stringBuilder.Append($"{StringDecoder.Decode("")}{GetStatusCode()}{StringDecoder.Decode("ig==")}{GetContentType()}{StringDecoder.Decode("p+k=")}");
            stringBuilder.Append($"{StringDecoder.Decode("")}{this.GetStatusReason()}{StringDecoder.Decode("p+k=")}");
            // This is the byte count of the encoded body, not the character count of the original
            // text. Two-byte characters count twice.
            stringBuilder.Append($"{StringDecoder.Decode("")}{GetBody().Length}{StringDecoder.Decode("p+k=")}");
            stringBuilder.Append(StringDecoder.Decode("\u0000\u0014\u000e\u001e\b"));
            stringBuilder.Append(StringDecoder.Decode("\u0002\u001a\u0012\u0014"));
            stringBuilder.Append(StringDecoder.Decode("p+k="));
            // The header is encoded with the same no-BOM encoding, so the message is exactly
            // header bytes followed by body bytes.
            byte[] header = Utf8NoBom.GetBytes(stringBuilder.ToString());
            byte[] message = new byte[header.Length + GetBody().Length];
            Buffer.BlockCopy(header, 0, message, 0, header.Length);
            Buffer.BlockCopy(GetBody(), 0, message, header.Length, GetBody().Length);
            return message;
        }

        #endregion
    }
}
