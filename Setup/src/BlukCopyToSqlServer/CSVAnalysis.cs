/*
 * Splits comma-separated text into fields, keeping commas inside double-quoted fields. The
 * multi-line variant also keeps line breaks inside a quoted field, so the field can continue onto
 * the next input line. Both public methods scan character by character, flip a quote flag at each
 * quote, and cut a field at every comma seen outside quotes. Each field then passes through
 * GetCatString, which strips surrounding quotes, turns doubled quotes into one and removes an
 * outer pair of braces. Any exception during parsing makes either method return null instead of a
 * partial result.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace BlukCopyToSqlServer
{
    /// <summary>
    /// 文字列行の読込クラス
    /// </summary>
    public static class CSVAnalysis
    {
        /// <summary>
        /// "で囲まれた文字列を「","」で分割した後、一つのカラムになるように処理を施す。
        /// </summary>
        public static String[] GetSplittedStrLine(String str)
        {
            int i = 0;
            // Start index of the field currently being scanned; moved past each separating comma.
            int s_col = 0;
            int len = str.Length;

            char target = '\0';

            bool isDoubleQuote = false;
            ArrayList returnValues = new ArrayList();

            try
            {
                for (; i < len; i++)
                {
                    target = str[i];

                    if (!isDoubleQuote && target == ',')
                    {
                        String getStr = str.Substring(s_col, i - s_col);
                        GetCatString(ref getStr);
                        returnValues.Add(getStr);
                        s_col = i + 1;
                    }
                    else if (target == '"')
                    {
                        isDoubleQuote = !isDoubleQuote;

                        // A quote only closes quoted mode when it is the last character or is
                        // followed by a comma; otherwise quoted mode is re-entered. Tracing
                        // "a""b",c: the quotes at 2 and 3 each toggle off and back on, the quote
                        // at 5 is followed by a comma and stays off, so the comma at 6 cuts the
                        // field "a""b", which GetCatString turns into a"b.
                        if (isDoubleQuote == false && len > (i + 1) && str[i + 1] != ',')
                        {
                            isDoubleQuote = true;
                        }
                    }
                }

                // A line ending in a comma yields a trailing empty field; otherwise the text after
                // the last comma is the final field. Empty input leaves target as '\0' and yields
                // one empty field.
                if (target == ',')
                {
                    returnValues.Add("");
                }
                else
                {
                    String getStr = str.Substring(s_col, i - s_col);
                    GetCatString(ref getStr);
                    returnValues.Add(getStr);
                }

            }
            catch (Exception)
            {
                return null;
            }

            return (String[])returnValues.ToArray(typeof(String));
        }

        /// <summary>
        /// 2重配列Listを生成する
        /// </summary>
        /// <param name="allStr">全ての読込行</param>
        /// <returns>2重配列List</returns>
        public static List<List<String>> GetSplittedStrAllLine(String[] allStr)
        {
            int i, len, s_col;
            char target;
            // isDoubleQuote and tmpStr are not reset per line, so a quoted field left open at the
            // end of one line carries over into the next.
            bool isDoubleQuote = false;
            bool isEnter = false;
            String tmpStr = "";

            List<List<String>> returnValues = new List<List<String>>();
            // A row list is always prepared in advance; each completed line adds the next one, and
            // the unused last list is removed before returning.
            returnValues.Add(new List<String>());

            int rowIndex, lineIndex;
            String str;
            String getCatStr;
            String endD;
            String strG;

            try
            {
                rowIndex = 0;

                for (lineIndex = 0; lineIndex < allStr.Length; lineIndex++)
                {
                    i = 0;
                    len = allStr[lineIndex].Length;
                    s_col = 0;
                    target = '\0';

                    str = allStr[lineIndex];
                    for (; i < len; i++)
                    {
                        target = str[i];

                        if (!isDoubleQuote && target == ',')
                        {
                            getCatStr = str.Substring(s_col, i - s_col);
                            // Prepends text from earlier lines of a quoted field that spans lines,
                            // so the joined value is cut as a single field.
                            getCatStr = tmpStr + getCatStr;

                            GetCatString(ref getCatStr);
                            returnValues[rowIndex].Add(getCatStr);

                            s_col = i + 1;
                            tmpStr = "";
                        }
                        else if (target == '"')
                        {
                            isDoubleQuote = !isDoubleQuote;

                            if (isDoubleQuote == false && len > (i + 1) && str[i + 1] != ',')
                            {
                                isDoubleQuote = true;
                            }
                        }
                    }

                    if (isDoubleQuote)
                    {
                        endD = str.Substring(s_col, i - s_col);

                        if (endD == "")
                        {
                            tmpStr += "\r\n";
                        }
                        else
                        {
                            tmpStr += endD + "\r\n";
                        }
                        isEnter = true;
                    }
                    else
                    {
                        if (target == ',')
                        {
                            returnValues[rowIndex].Add("");
                        }
                        else
                        {
                            strG = "";
                            if (isEnter)
                            {
                                tmpStr = tmpStr + str.Substring(s_col, i - s_col);
                                // The final field of a continued row is built from the held text
                                // plus the rest of the line, with trailing CR and LF characters
                                // trimmed.
                                strG = tmpStr.TrimEnd(new char[] { '\r', '\n' });
                            }
                            else
                            {
                                strG = str.Substring(s_col, i - s_col);
                            }

                            GetCatString(ref strG);
                            returnValues[rowIndex].Add(strG);
                        }

                        // The row is complete only once a line ends outside quotes; the next row
                        // list is opened and the carry-over state cleared.
                        rowIndex++;
                        returnValues.Add(new List<String>());

                        isDoubleQuote = false;
                        tmpStr = "";
                        isEnter = false;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }

            // Drops the unused row list. If input ended inside an open quote, that unfinished
            // row's fields are dropped with it. Empty input returns an empty list.
            returnValues.RemoveAt(returnValues.Count - 1);
            return returnValues;
        }

        /// <summary>
        /// 「"」と「{}」を削除する
        /// </summary>
        /// <param name="target">処理対象</param>
        private static void GetCatString(ref String target)
        {
            // "a""b" becomes a"b; the doubled-quote replacement only runs when the whole value was
            // quoted.
            if (target.StartsWith("\"") && target.EndsWith("\""))
            {
                target = target.Substring(1, target.Length - 2).Replace("\"\"", "\"");
            }
            else if (target.StartsWith("\"") && target.EndsWith(" ") && target.TrimEnd().Length > 1 && target.TrimEnd().EndsWith("\""))
            {
                target = target.TrimEnd();
                target = target.Substring(1, target.Length - 2).Replace("\"\"", "\"");
            }

            // Runs after quote removal, so "{x}" becomes x.
            if (target.StartsWith("{") && target.EndsWith("}"))
            {
                target = target.Substring(1, target.Length - 2);
            }
        }
    }
}
