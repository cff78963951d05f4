namespace midaLio
{
	internal class Cipher
	{
		protected readonly RequestPayload defaultKey;

		private System.Guid sessionId;

		private byte[] sessionKey;

		public Cipher()
		{
			this.defaultKey = DefaultKeySettings;
		}

		public static readonly RequestPayload DefaultKeySettings = new RequestPayload(IdentityEncoder.f(StringCipher.Decode("")), IdentityEncoder.f(StringCipher.Decode("QWo=")), 3072);

		public System.Guid GetSessionId()
		{
			return this.sessionId;
		}

		public void SetSessionId(System.Guid id)
		{
			this.sessionId = id;
		}

		public byte[] GetSessionKey()
		{
			return this.sessionKey;
		}

		public void SetSessionKey(byte[] key)
		{
			this.sessionKey = key;
		}

		internal byte[] Unwrap(byte[] data)
		{
			Cb body = new Cb(this.defaultKey.GetBodyData());
			Cb value = new Cb(data);
			Cb header = new Cb(this.defaultKey.GetHeaderData());
			return body.f(value, header).ya();
		}

		public byte[] Encrypt(byte[] data, byte[] nonce)
		{
			return gp.f(this.GetSessionKey(), (byte[])null, data, nonce);
		}

		public byte[] Decrypt(byte[] data, byte[] nonce)
		{
			return gp.R(this.GetSessionKey(), (byte[])null, data, nonce);
		}
	}
}
