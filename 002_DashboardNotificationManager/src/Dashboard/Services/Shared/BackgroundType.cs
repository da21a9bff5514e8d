/*
 * Declares the two background choices, Dark and Splash, for shared Dashboard services.
 */
namespace Dashboard.Services.Shared
{
    public enum BackgroundType
    {
        Dark,
        Splash
    }

}
