/*
 * RVType lists the registry value kinds that a RegistrySource entry can declare. RegistryHelper
 * turns a kind into a Japanese display label and turns the text Data into a value object. Only
 * String and DWORD produce a value; the other kinds return null.
 */
using System;

namespace DORTAVO.Installer {

    public enum RVType {
        String,
        DWORD,
        Binary,
        MultiString,
        ExpandString
    }

    public class RegistryHelper {
        public RegistryHelper() { }

        public static String GetValueTypeString(RVType rvType) {
            switch (rvType) {
            case RVType.String:
                return "文字列";
            case RVType.DWORD:
                return "DWORD";
            case RVType.Binary:
                return "バイナリ";
            case RVType.MultiString:
                return "複数行文字列";
            case RVType.ExpandString:
                return "展開可能文字列";
            default:
                // This branch is reached only for a number cast to RVType that is not one of the
                // five members.
                return "エラー";
            }
        }

        public static Object GetValueTypeObject(RVType rvType, String data) {
            switch (rvType) {
            case RVType.String:
                return data;
            case RVType.DWORD:
                // Returns a long: "10" gives 10L, a null string gives 0, and text that is not a
                // number throws FormatException.
                return System.Convert.ToInt64(data);
            case RVType.Binary:
                return null;
            case RVType.MultiString:
                return null;
            case RVType.ExpandString:
                return null;
            default:
                return null;
            }
        }
    }
}
