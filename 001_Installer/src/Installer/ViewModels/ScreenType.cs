/*
 * Names the install error, install cancel, uninstall error and newer-version screens.
 */
namespace Installer.ViewModels
{
    public enum ScreenType
    {
        InstallErrorScreen,
        InstallCancelScreen,
        UninstallErrorScreen,
        NewerVersionInstalledScreen
    }
}
