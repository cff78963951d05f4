// Stand-in for the global-namespace hidden-string decoder that the Matter core's attestation files
// name as global::StringDecoder, and that no part holds. It decodes nothing: it hands its argument
// back unchanged. Files that mean midaLio.StringDecoder name it through a using alias.
internal static class StringDecoder
{
    public static string Decode(string value) => value;
}
