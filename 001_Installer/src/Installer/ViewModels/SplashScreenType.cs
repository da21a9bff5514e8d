/*
 * Names the install success, install success with launch, uninstall success and launch splash
 * screens.
 */
namespace Installer.ViewModels
{
    public enum SplashScreenType
    {
        InstallSuccessScreen,
        InstallSuccessAndLaunchScreen,
        UninstallSuccessScreen,
        LaunchScreen
    }
}
