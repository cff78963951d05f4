// The Apple TV page's names for classes that stand under other names.
global using AppState = midaLio.AppleTvViewModel;
