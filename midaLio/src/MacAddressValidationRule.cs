/*
 * WPF validation rule for MAC address text. After upper-casing, four single-character strings are
 * removed, and what remains must be exactly 12 hex digits. A value that is not a string fails with
 * its own message.
 */
using midaLio;
using System.Globalization;
using System.Windows.Controls;

public sealed class MacAddressValidationRule : ValidationRule {
  public MacAddressValidationRule() {}

  public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
    if (value is not string text) {
      return new ValidationResult(false, (object)StringDecoder.Decode("YJGEYwu64sXBt3dltN+r0eCkEafP55c4yw=="));
    }
    var address = text.ToUpper().Replace(StringDecoder.Decode("kA=="), string.Empty);
    address = address.Replace(StringDecoder.Decode("hw=="), string.Empty);
    address = address.Replace(StringDecoder.Decode("hA=="), string.Empty);
    address = address.Replace(StringDecoder.Decode("ig=="), string.Empty);
    // Twelve hex digits are 48 bits and always fit a ulong. AllowHexSpecifier alone rejects signs,
    // whitespace and a 0x prefix. For example, AABBCCDDEEFF passes, 11 digits fail the length
    // check, and a G fails the parse.
    return address.Length != 12 || !ulong.TryParse(address, NumberStyles.AllowHexSpecifier, cultureInfo, out _) ? new ValidationResult(false, (object)
      StringDecoder.Decode(
        "YJGEYwu64sXBt3dltN+r0eCkEaeA9vdEv+wFoLhGvWi0ioCE53RxjeMKn4Kz4T2WVZWIMPyZfE7/weCtHVmFtltxzvsL+ekvCqWKPbgcFFoLMPTXntmF94f42n6H0kwPQ6QA8SnTPrcipNIWTC+XHvs="))
       : new ValidationResult(true, (object)null);
  }
}
