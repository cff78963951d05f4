// Stand-in for the app's hidden-string decoder (midaLio.StringDecoder), which the app calls and no
// part holds. It decodes nothing: it hands its argument back unchanged.
namespace midaLio
{
    internal static class StringDecoder
    {
        public static string Decode(string value) => value;
    }
}
