namespace Dashboard.Services.Shared
{
    /// <summary>
    /// Not referenced in these files.
    /// </summary>
    public enum BackgroundType
    {
        Dark,
        Splash
    }

}
