/*
 * This WPF validation rule upper-cases the text, strips four separator strings and accepts the
 * value only if exactly 12 characters remain. Any other length, or a value that is not a string,
 * fails with a message.
 */
using System.Globalization;
using System.Windows.Controls;

namespace midaLio
{
	public sealed class MacAddressRule : ValidationRule
	{
		public MacAddressRule()
		{
		}

		public override ValidationResult Validate(object value, CultureInfo cultureInfo)
		{
			string text = value as string;
			// Non-string values, including null, fail here before any text processing.
			if (text == null)
			{
				return new ValidationResult(false, StringCipher.Decode("JTdkESSZ/osfMCEVINL4zlErbkMi1ujIGn4="));
			}
			// ToUpper uses the current culture, and the removals below are matched against this
			// upper-cased text.
			text = text.ToUpper();
			text = text.Replace(StringCipher.Decode("Sw=="), string.Empty);
			text = text.Replace(StringCipher.Decode("XA=="), string.Empty);
			text = text.Replace(StringCipher.Decode("Xw=="), string.Empty);
			text = text.Replace(StringCipher.Decode("UQ=="), string.Empty);
			// Only the remaining length is tested here.
			if (text.Length != 12)
			{
				return new ValidationResult(false, StringCipher.Decode("MH9MIgKe7M8VLWQQMp7k2FFpIQskxuzPFDxoDiDSrcQSK2QXMpKt2BQvZBEgyujPUT14Q2aEqodReC9EYdH/i1ZyJk1L+6PMX38xU3uPvZFGGTsiAITP6UscQg=="));
			}
			return new ValidationResult(true, null);
		}
	}
}
