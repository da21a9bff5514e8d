/*
 * Numeric error codes that the installer formats as two-digit lowercase hex inside translated
 * messages. For example, ERROR_CANNOT_CREATE_FOLDER (29) appears as 0x1d.
 */
namespace Common
{
    public class ErrorCodes
    {
        public const int ERROR_UNKNOWN = 26;
        public const int ERROR_INTERNET_CONNECTION_FAILED = 27;
        public const int ERROR_NO_ADMIN_PRIVILEGE = 28;
        public const int ERROR_CANNOT_CREATE_FOLDER = 29;
        public const int ERROR_CANNOT_FIND_FILE = 30;
        public const int ERROR_TRANSLATION_NOT_FOUND = 31;
        public const int ERROR_CHECKSUM_VERIFICATION_FAILED = 32;
    }
}
