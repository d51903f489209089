/*
 * Holds a name and password pair as an immutable value. Null fields read as empty strings, so the
 * default Empty value equals one built from empty strings. Equality matches names
 * case-insensitively under the current culture and passwords ordinally. ToString never shows the
 * password.
 */
using System;

namespace DORTAVO.DbPatch.Data {
    public struct DbEncryptionKey {

        /// <summary>
        /// Default struct value: both fields are null and the properties report them as empty
        /// strings.
        /// </summary>
        public static readonly DbEncryptionKey Empty = new DbEncryptionKey();

        private string m_name;
        private string m_password;

        public DbEncryptionKey(string name, string password) {
            m_name = name;
            m_password = password;
        }

        // public

        public string Name {
            get {
                if (m_name == null) { return string.Empty; }
                return m_name;
            }
        }

        public string Password {
            get {
                if (m_password == null) { return string.Empty; }
                return m_password;
            }
        }

        public override string ToString() {
            // The password is always written as a fixed mask, so keys can be logged by name only.
            return string.Format("DbEncryptionKey [{0},{1}]", string.Format("Name:\"{0}\"", Name), "Password:\"****\"");
        }

        public override int GetHashCode() {
            // The name is hashed with the same case-insensitive culture comparer Equals uses, so
            // names differing only in case give equal hashes, as equal keys must.
            return StringComparer.CurrentCultureIgnoreCase.GetHashCode(Name) ^ Password.GetHashCode();
        }

        public override bool Equals(object obj) {
            if (obj is DbEncryptionKey) {
                return Equals((DbEncryptionKey)obj);
            } else {
                // Any other type, including null, goes to ValueType.Equals, which returns false
                // when the types differ.
                return base.Equals(obj);
            }
        }

        public bool Equals(DbEncryptionKey obj) {

            StringComparison cic = StringComparison.CurrentCultureIgnoreCase;

            if (!Name.Equals(obj.Name, cic)) {
                return false;
            }

            if (!Password.Equals(obj.Password, StringComparison.Ordinal)) {
                return false;
            }

            return true;
        }

        public DbEncryptionKey Copy() {
            // Reads through the properties, so the copy holds empty strings where the source held
            // nulls.
            return new DbEncryptionKey(Name, Password);
        }

        // static

        public static DbEncryptionKey Copy(DbEncryptionKey value) {
            return new DbEncryptionKey(value.Name, value.Password);
        }

        /// <summary>
        /// DbEncryptionKeyを比較します。
        /// </summary>
        /// <param name="x">比較対象左辺</param>
        /// <param name="y">比較対象右辺</param>
        /// <returns>等しい場合はtrue</returns>
        public static bool operator ==(DbEncryptionKey x, DbEncryptionKey y) {
            return x.Equals(y);
        }

        /// <summary>
        /// DbEncryptionKeyを比較します。
        /// </summary>
        /// <param name="x">比較対象左辺</param>
        /// <param name="y">比較対象右辺</param>
        /// <returns>等しくない場合はtrue</returns>
        public static bool operator !=(DbEncryptionKey x, DbEncryptionKey y) {
            return !x.Equals(y);
        }
    }
}
