namespace midaLio
{
    /// <summary>
    /// The shell's modes: the start screen, the Apple TV page and the Matter page.
    /// </summary>
    public enum AppMode
    {
        Startup,
        AppleTv,
        Matter,
    }
}
