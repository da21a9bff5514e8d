using Common;
using System.Security.Principal;

namespace Dashboard.Services.Shared
{
    /// <summary>
    /// Written to the registry to track progress; 0 is the "not installed" value the uninstaller
    /// checks with IsInstalled() &lt;= 0.
    /// </summary>
    public enum INSTALL_STATE
    {
        INSTALL_UNDEFINED = 0,
        INSTALL_BEGIN_INSTALL,
        INSTALL_BEGIN_UNINSTALL,
        INSTALL_FINISH_INSTALL,
        INSTALL_FINISH_UNINSTALL
    }

    public enum BackgroundType
    {
        Dark = 0,
        Splash = 1
    }
}
