// Stand-in for Md, the Matter page's hidden strings in the form of getters, which no part holds.
// Like the decoders' stand-ins it decodes nothing: each getter hands back its own name. The one
// that the page gives its file dialogs as their filter hands back its name in a filter's form
// (name|pattern, all files), since a dialog refuses a filter of any other form.
namespace midaLio
{
    internal static class Md
    {
        internal static string Oh17() => nameof(Oh17);
        internal static string Oh18() => nameof(Oh18);
        internal static string Oh1C() => nameof(Oh1C);
        internal static string Oh1D() => nameof(Oh1D);
        internal static string Oh1E() => nameof(Oh1E) + "|*.*";
        internal static string Oh1F() => nameof(Oh1F);
        internal static string Oh1I() => nameof(Oh1I);
        internal static string Oh1N() => nameof(Oh1N);
        internal static string Oh1P() => nameof(Oh1P);
        internal static string Oh1Y() => nameof(Oh1Y);
        internal static string Oh1e() => nameof(Oh1e);
        internal static string Oh1g() => nameof(Oh1g);
        internal static string Oh1j() => nameof(Oh1j);
        internal static string Oh1m() => nameof(Oh1m);
        internal static string Oh1n() => nameof(Oh1n);
        internal static string Oh1p() => nameof(Oh1p);
        internal static string Oh1t() => nameof(Oh1t);
        internal static string Oh1z() => nameof(Oh1z);
        internal static string Oh21() => nameof(Oh21);
        internal static string Oh26() => nameof(Oh26);
        internal static string Oh2F() => nameof(Oh2F);
        internal static string Oh2G() => nameof(Oh2G);
        internal static string Oh2I() => nameof(Oh2I);
        internal static string Oh2K() => nameof(Oh2K);
        internal static string Oh2O() => nameof(Oh2O);
        internal static string Oh2P() => nameof(Oh2P);
        internal static string Oh2Q() => nameof(Oh2Q);
        internal static string Oh2R() => nameof(Oh2R);
        internal static string Oh2X() => nameof(Oh2X);
        internal static string Oh2Y() => nameof(Oh2Y);
        internal static string Oh2Z() => nameof(Oh2Z);
        internal static string Oh2c() => nameof(Oh2c);
        internal static string Oh2f() => nameof(Oh2f);
        internal static string Oh2h() => nameof(Oh2h);
        internal static string Oh2l() => nameof(Oh2l);
        internal static string Oh2m() => nameof(Oh2m);
        internal static string Oh2r() => nameof(Oh2r);
    }
}
