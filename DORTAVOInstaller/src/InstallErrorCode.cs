/*
 * Defines the integer result codes that the installer stores in the registry value ErrorCode. Zero
 * means success, and the failures are grouped by range: 1 to 12 cover registry, target, XML and
 * file problems, 50 to 53 cover service control, 101 to 103 cover unknown errors and SQL text or
 * import, and 111 to 123 cover database connection and transaction steps.
 */
using System.Xml.Serialization;

namespace DORTAVO.Installer
{
    /// <summary>
    /// The codes are static readonly fields rather than const, so callers read them at run time
    /// instead of having the numbers compiled into their own assemblies.
    /// </summary>
    public static class InstallErrorCode
    {
        /// <summary>
        /// The ErrorCode that SetInstallSuccess writes.
        /// </summary>
        public static readonly int INSTALL_SUCCESS = 0;
        //   +------+----------------+
        // |コード|コード説明|
        // +------+----------------+
        // |0       |INSTALL_SUCCESS       |
        // +------+----------------+
        // |1       |INSTALL_ERROR_REGISTRY_NOT_FOUND       |
        // +------+----------------+
        // |2       |INSTALL_ERROR_TARGET_NOT_FOUND       |
        // +------+----------------+
        // |10       |INSTALL_ERROR_XML_NOT_FOUND       |
        // +------+----------------+
        // |11       |INSTALL_ERROR_XML_BROKEN       |
        // +------+----------------+
        // |50       |INSTALL_ERROR_SERVICE_NOT_FOUND       |
        // +------+----------------+
        // |51       |INSTALL_ERROR_SERVICE_NOT_START       |
        // +------+----------------+
        // |52       |INSTALL_ERROR_SERVICE_NOT_STOP       |
        // +------+----------------+
        // |101       |UNKNOWN       |
        // +------+----------------+
        // |102       |SQL_CONNECTION_TEXT_GET_FAILED       |
        // +------+----------------+
        // |103       |SQL_STATEMENT_IMPORT_FAILED       |
        // +------+----------------+
        // |111       |CONNECTION_OPEN_FAILED       |
        // +------+----------------+
        // |112       |CONNECTION_CLOSE_FAILED       |
        // +------+----------------+
        // |121       |TRANSACTION_BEGIN_FAILED       |
        // +------+----------------+
        // |122       |TRANSACTION_COMMIT_FAILED       |
        // +------+----------------+
        // |123       |TRANSACTION_ROLLBACK_FAILED       |
        // +------+----------------+

        public static readonly int INSTALL_ERROR_REGISTRY_NOT_FOUND = 1;
        public static readonly int INSTALL_ERROR_TARGET_NOT_FOUND = 2;
        public static readonly int INSTALL_ERROR_XML_NOT_FOUND = 10;
        public static readonly int INSTALL_ERROR_XML_BROKEN = 11;
        /// <summary>
        /// File-in-use shares the 10s range with the two XML codes.
        /// </summary>
        public static readonly int INSTALL_ERROR_FILE_IN_USE = 12;

        public static readonly int INSTALL_ERROR_SERVICE_NOT_FOUND = 50;
        public static readonly int INSTALL_ERROR_SERVICE_NOT_START = 51;
        public static readonly int INSTALL_ERROR_SERVICE_NOT_STOP = 52;
        /// <summary>
        /// Code 53 covers a service failure that does not match the not-found, not-start or
        /// not-stop codes above.
        /// </summary>
        public static readonly int INSTALL_ERROR_SERVICE_UNKNOWN_EXCEPTION = 53;

        /// <summary>
        /// Code 101 opens the 100s range, which the database step codes below also use.
        /// </summary>
        public static readonly int UNKNOWN = 101;
        public static readonly int SQL_CONNECTION_TEXT_GET_FAILED = 102;
        public static readonly int SQL_STATEMENT_IMPORT_FAILED = 103;

        /// <summary>
        /// Codes 111 and 112 cover opening and closing the connection, and codes 121 to 123 cover
        /// the begin, commit and rollback steps of a transaction.
        /// </summary>
        public static readonly int CONNECTION_OPEN_FAILED = 111;
        public static readonly int CONNECTION_CLOSE_FAILED = 112;
        public static readonly int TRANSACTION_BEGIN_FAILED = 121;
        public static readonly int TRANSACTION_COMMIT_FAILED = 122;
        public static readonly int TRANSACTION_ROLLBACK_FAILED = 123;
    }
}
