namespace midaLio
{
	internal sealed class LogEntryRegex : global::System.Text.RegularExpressions.Regex
	{
		private LogEntryRegex()
			: base(StringCipher.Decode(""), global::System.Text.RegularExpressions.RegexOptions.None, global::System.Text.RegularExpressions.Regex.InfiniteMatchTimeout)
		{
		}

		internal static readonly LogEntryRegex Instance = new LogEntryRegex();
	}
}
