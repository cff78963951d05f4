namespace midaLio
{
	public static class ResourceText
	{
		private static readonly System.Lazy<string> text = new System.Lazy<string>(LoadText);

		public static string ReplaceToken(string value)
		{
			return ResourceText.text.Value.Replace(StringCipher.Decode("CiRDIhL70vswC0kePA=="), value);
		}

		private static string LoadText()
		{
			try
			{
				System.IO.Stream stream = System.Windows.Application.GetResourceStream(new System.Uri(StringCipher.Decode(""), System.UriKind.Absolute)).Stream;
				using (System.IO.StreamReader reader = new System.IO.StreamReader(stream))
					return reader.ReadToEnd();
			}
			catch (System.Exception ex)
			{
				Zenvatix.Matter.Shared.Logger.Error(StringCipher.Decode("ITduDSTt7sofD2AEJA=="), StringCipher.Decode(""), StringCipher.Decode("") + ex.Message);
				return StringCipher.Decode("");
			}
		}
	}
}
