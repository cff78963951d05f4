// Stand-in for the Matter core's second hidden-string decoder (midaLio.f.lo), which the core calls and
// no part holds. It decodes nothing: it hands its argument back unchanged.
namespace midaLio
{
    internal static class f
    {
        public static string lo(string value) => value;
    }
}
