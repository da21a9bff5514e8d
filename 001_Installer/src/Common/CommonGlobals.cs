/*
 * Holds the installer version as string constants. SETUP_VERSION is the four parts joined with
 * dots, and Globals.InstallerDbVersion reuses it for registry values and messages.
 */
namespace Common
{
    public class CommonGlobals
    {
        public const string MAJOR_VERSION = "7";
        public const string MINOR_VERSION = "2";
        public const string TYPE_VERSION = "2";
        public const string BUILD_VERSION = "2";
        public const string SETUP_VERSION = "7.2.2.2";

        public CommonGlobals()
        {
        }       
    }
}
