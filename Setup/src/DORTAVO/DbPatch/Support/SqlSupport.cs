/*
 * Helps build SQL Server scripts. It maps SQL, .NET and C# type names to SqlDbType member names,
 * parses names into SqlDbType, and decides which types count as numeric. It also recognizes one
 * column name and adds or removes enclosing characters such as square brackets. Name comparisons
 * ignore case under the current culture, and unknown or empty type names fall back to Variant
 * rather than failing.
 */
using System;
using System.Data;

namespace DORTAVO.DbPatch.Support {
    /// <summary>
    /// SQLサーバーの取り扱いを容易にすることを目的としたクラスです
    /// </summary>
    public static class SqlSupport {

        /// <summary>
        /// テーブルの列を作成するSQLスクリプトの該当するSQLデータ型名を取得する
        /// </summary>
        /// <param name="type">SQLデータ型名など</param>
        /// <returns>SQLデータ型名前</returns>
        public static string GetSqlColumnType(string type) {

            if (type == null || type.Length <= 0) {
                // The result is the enum member's name, e.g. "Variant", "BigInt" or "NVarChar".
                return SqlDbType.Variant.ToString();
            }

            StringComparison ignoreCase = StringComparison.CurrentCultureIgnoreCase;

            // Checks run top to bottom and the first match wins. Names such as Decimal and
            // DateTime are caught by the SQL entries before the .NET entries further down, with
            // the same result.
            if (type.Equals("BIGINT", ignoreCase)) {
                return SqlDbType.BigInt.ToString();
            }

            if (type.Equals("BIT", ignoreCase)) {
                return SqlDbType.Bit.ToString();
            }

            if (type.Equals("DECIMAL", ignoreCase)) {
                return SqlDbType.Decimal.ToString();
            }

            if (type.Equals("INT", ignoreCase)) {
                return SqlDbType.Int.ToString();
            }

            if (type.Equals("MONEY", ignoreCase)) {
                return SqlDbType.Money.ToString();
            }

            if (type.Equals("numeric", ignoreCase)) {
                return SqlDbType.Decimal.ToString();
            }

            if (type.Equals("SMALLINT", ignoreCase)) {
                return SqlDbType.SmallInt.ToString();
            }

            if (type.Equals("SMALLMONEY", ignoreCase)) {
                return SqlDbType.SmallMoney.ToString();
            }

            if (type.Equals("TINYINT", ignoreCase)) {
                return SqlDbType.TinyInt.ToString();
            }

            if (type.Equals("FLOAT", ignoreCase)) {
                return SqlDbType.Float.ToString();
            }

            if (type.Equals("REAL", ignoreCase)) {
                return SqlDbType.Real.ToString();
            }

            if (type.Equals("DATETIME", ignoreCase)) {
                return SqlDbType.DateTime.ToString();
            }

            if (type.Equals("SMALLDATETIME", ignoreCase)) {
                return SqlDbType.SmallDateTime.ToString();
            }

            // Any casing of CHAR gives Char except exactly "Char", the .NET type name, which falls
            // through to the Char entry below and gives NChar. So "char" maps to Char and "Char"
            // to NChar.
            if (type.Equals("CHAR", ignoreCase) && !type.Equals("Char")) {
                return SqlDbType.Char.ToString();
            }

            if (type.Equals("TEXT", ignoreCase)) {
                return SqlDbType.Text.ToString();
            }

            if (type.Equals("VARCHAR", ignoreCase)) {
                return SqlDbType.VarChar.ToString();
            }

            if (type.Equals("NCHAR", ignoreCase)) {
                return SqlDbType.NChar.ToString();
            }

            if (type.Equals("NTEXT", ignoreCase)) {
                return SqlDbType.NText.ToString();
            }

            if (type.Equals("NVARCHAR", ignoreCase)) {
                return SqlDbType.NVarChar.ToString();
            }

            if (type.Equals("BINARY", ignoreCase)) {
                return SqlDbType.Binary.ToString();
            }

            if (type.Equals("IMAGE", ignoreCase)) {
                return SqlDbType.Image.ToString();
            }

            if (type.Equals("VARBINARY", ignoreCase)) {
                return SqlDbType.VarBinary.ToString();
            }

            if (type.Equals("sql_variant", ignoreCase)) {
                return SqlDbType.Variant.ToString();
            }

            if (type.Equals("TIMESTAMP", ignoreCase)) {
                return SqlDbType.Timestamp.ToString();
            }

            if (type.Equals("udt", ignoreCase)) {
                return SqlDbType.Udt.ToString();
            }

            if (type.Equals("UNIQUEIDENTIFIER", ignoreCase)) {
                return SqlDbType.UniqueIdentifier.ToString();
            }

            if (type.Equals("variant", ignoreCase)) {
                return SqlDbType.Variant.ToString();
            }

            if (type.Equals("XML", ignoreCase)) {
                return SqlDbType.Xml.ToString();
            }

            // From here .NET type names are mapped. Unsigned types map to the signed SQL type of
            // the same width, e.g. UInt16 to SmallInt, and SByte to TinyInt.
            if (type.Equals("Byte", ignoreCase)) {
                return SqlDbType.TinyInt.ToString();
            }

            if (type.Equals("Decimal", ignoreCase)) {
                return SqlDbType.Decimal.ToString();
            }

            if (type.Equals("Double", ignoreCase)) {
                return SqlDbType.Float.ToString();
            }

            if (type.Equals("Int16", ignoreCase)) {
                return SqlDbType.SmallInt.ToString();
            }

            if (type.Equals("Int32", ignoreCase)) {
                return SqlDbType.Int.ToString();
            }

            if (type.Equals("Int64", ignoreCase)) {
                return SqlDbType.BigInt.ToString();
            }

            if (type.Equals("SByte", ignoreCase)) {
                return SqlDbType.TinyInt.ToString();
            }

            if (type.Equals("Single", ignoreCase)) {
                return SqlDbType.Real.ToString();
            }

            if (type.Equals("UInt16", ignoreCase)) {
                return SqlDbType.SmallInt.ToString();
            }

            if (type.Equals("UInt32", ignoreCase)) {
                return SqlDbType.Int.ToString();
            }

            if (type.Equals("UInt64", ignoreCase)) {
                return SqlDbType.BigInt.ToString();
            }

            if (type.Equals("Boolean", ignoreCase)) {
                return SqlDbType.Bit.ToString();
            }

            if (type.Equals("Char", ignoreCase)) {
                return SqlDbType.NChar.ToString();
            }

            if (type.Equals("DateTime", ignoreCase)) {
                return SqlDbType.DateTime.ToString();
            }

            if (type.Equals("Guid", ignoreCase)) {
                return SqlDbType.UniqueIdentifier.ToString();
            }

            if (type.Equals("Object", ignoreCase)) {
                return SqlDbType.Variant.ToString();
            }

            if (type.Equals("String", ignoreCase)) {
                return SqlDbType.NVarChar.ToString();
            }

            // C# keyword aliases not already caught above; others such as "int", "string" or
            // "byte" already matched earlier entries regardless of case.
            if (type.Equals("bool", ignoreCase)) {
                return SqlDbType.Bit.ToString();
            }

            if (type.Equals("long", ignoreCase)) {
                return SqlDbType.BigInt.ToString();
            }

            if (type.Equals("short", ignoreCase)) {
                return SqlDbType.SmallInt.ToString();
            }

            if (type.Equals("uint", ignoreCase)) {
                return SqlDbType.Int.ToString();
            }

            if (type.Equals("ulong", ignoreCase)) {
                return SqlDbType.BigInt.ToString();
            }

            if (type.Equals("ushort", ignoreCase)) {
                return SqlDbType.SmallInt.ToString();
            }

            // Any unrecognized name maps to Variant.
            return SqlDbType.Variant.ToString();
        }

        /// <summary>
        /// SQLデータ型名からSQLデータ型のenum値に変換する
        /// </summary>
        public static SqlDbType ParseSqlType(string typeName) {

            // Stays Variant when parsing fails, e.g. for null, empty or unknown names, since the
            // exception is swallowed. Parsing ignores case.
            SqlDbType type = SqlDbType.Variant;

            try {
                type = (SqlDbType)Enum.Parse(typeof(SqlDbType), typeName, true);
            } catch (Exception) {

            }

            return type;
        }

        /// <summary>
        /// インデックスのヒント指定に使える数値列かどうか判定する
        /// </summary>
        /// <param name="type">SQLデータ型</param>
        /// <returns>数値型なら</returns>
        public static bool IsNumericType(string type) {

            bool result = false;

            if (type != null && type.Length > 0) {

                SqlDbType value = ParseSqlType(type);

                // Date and time types count here alongside the numeric ones. Anything else,
                // including a name that failed to parse and became Variant, gives false.
                switch (value) {
                    case SqlDbType.BigInt:
                    case SqlDbType.Bit:
                    case SqlDbType.DateTime:
                    case SqlDbType.Decimal:
                    case SqlDbType.Float:
                    case SqlDbType.Int:
                    case SqlDbType.Money:
                    case SqlDbType.Real:
                    case SqlDbType.SmallDateTime:
                    case SqlDbType.SmallInt:
                    case SqlDbType.SmallMoney:
                    case SqlDbType.TinyInt:
                        result = true;
                        break;
                    default:
                        result = false;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// 指定したオブジェクトが企業コードかどうか判定する支援をする
        /// </summary>
        /// <param name="name">オブジェクト名</param>
        /// <returns>企業コードオブジェクトなら</returns>
        public static bool IsEnterprise(string name) {
            if (name != null && name.Length > 0) {
                StringComparison ignoreCase = StringComparison.CurrentCultureIgnoreCase;
                // Only the single name EnterpriseCodeRF, in any casing, is recognized.
                if (name.Equals("EnterpriseCodeRF", ignoreCase)) {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// データを囲む文字を追加する
        /// </summary>
        /// <param name="start">開始文字</param>
        /// <param name="end">終了文字</param>
        /// <param name="data">処理対象の文字列</param>
        /// <returns>囲み文字を追加した文字列</returns>
        public static string AddEnclosure(string data, char start, char end) {
            // The enclosure is added unless both the first and last characters already match. With
            // brackets, "abc" becomes "[abc]", "[abc]" stays as is, "[abc" becomes "[[abc]", and
            // null or empty becomes "[]".
            bool needAddEnclosure = true;

            if (data == null) {
                data = string.Empty;
            } else if (data.Length > 0) {
                bool s = false;

                if (data[0] == start) {
                    s = true;
                }

                bool e = false;
                if (data[data.Length - 1] == end) {
                    e = true;
                }

                if (s) {
                    if (e) {
                        needAddEnclosure = false;
                    }
                }
            }

            if (needAddEnclosure) {
                return string.Format("{0}{1}{2}", start.ToString(), data, end.ToString());
            }
            return data;
        }

        /// <summary>
        /// データを角括弧で囲む
        /// </summary>
        /// <param name="data">処理対象の文字列</param>
        /// <returns>角括弧で囲んだ文字列</returns>
        public static string AppendBrackets(string data) {
            return AddEnclosure(data, '[', ']');
        }

        /// <summary>
        /// データから囲んでいる文字を取り除く
        /// </summary>
        /// <param name="data">処理対象の文字列</param>
        /// <param name="start">開始文字</param>
        /// <param name="end">終了文字</param>
        /// <returns>囲み文字を取り除いた文字</returns>
        public static string RemoveEnclosure(string data, char start, char end) {
            // Strips one character from each end only when both match, e.g. "[abc]" becomes "abc"
            // while "[abc" is returned unchanged. Null becomes an empty string.
            if (data == null) {
                data = string.Empty;
            } else if (data.Length > 0) {
                bool s = false;

                if (data[0] == start) {
                    s = true;
                }

                bool e = false;
                if (data[data.Length - 1] == end) {
                    e = true;
                }

                if (s) {
                    if (e) {
                        data = data.Substring(1, data.Length - 2);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// データから角括弧を取り除く
        /// </summary>
        /// <param name="data">処理対象の文字列</param>
        /// <returns>角括弧を取り除いた文字列</returns>
        public static string DiscardBrackets(string data) {
            return RemoveEnclosure(data, '[', ']');
        }

    }
}
