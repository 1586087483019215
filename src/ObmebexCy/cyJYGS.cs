/*
 * Evaluates formulas written with bracketed Chinese keywords. A formula is rewritten in a fixed
 * order and then passed to CustomEval.eval. First the server-date marker becomes today's quoted
 * date, then #…# segments for 包含 and 不包含 become OR chains. Next, keywords and comparison words
 * become C-like operators, and finally [消费次数] becomes a count. GetResult uses a real count and
 * reports failure as -99, while ValidGsText runs the same chain with a sample count. GetXFCount
 * reads a count from the database, and two reflection helpers get and set properties by name.
 */
using Model.ObmebexCy;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Xml.Serialization;
using System.Security.Cryptography;
using System.Reflection;
using DBUtility;
using static DBUtility.Util;

namespace BLL.ObmebexCy
{
    public class cyJYGS
    {
        /// <summary>
        /// Bracketed keywords are what formulas contain; the *_Result constants are their
        /// replacements, and the KeyWord_*1 forms match plain words.
        /// </summary>
        const string KeyWord_IF = "[如果]";
        const string KeyWord_ELSE = "[否则]";
        const string KeyWord_ELSEIF = "[否则如果]";
        const string KeyWord_AND = "[并且]";
        const string KeyWord_OR = "[或者]";
        const string KeyWord_AND1 = "and";
        const string KeyWord_OR1 = "or";
        const string KeyWord_AND2 = "AND ";
        const string KeyWord_OR2 = "OR ";
        const string KeyWord_EQUALS = "[等于]";
        const string KeyWord_NOEQUALS = "[不等于]";
        const string KeyWord_DAYU = "[大于]";
        const string KeyWord_XIAOYU = "[小于]";
        const string KeyWord_DYUDYU = "[大于等于]";
        const string KeyWord_XYUDYU = "[小于等于]";

        const string KeyWord_IF1 = " IF ";//解析关键字
        const string KeyWord_ELSE1 = " ELSE ";//解析关键字
        const string KeyWord_THEN = " THEN ";
        const string KeyWord_EQUALS1 = " = ";//解析关键字
        const string KeyWord_NOEQUALS1 = " != ";//解析关键字

        const string KeyWord_Return_Result0 = " var r0=0; ";
        const string KeyWord_Return_Result1 = " var r1=1; ";

        const string KeyWord_IF_Result = " if ";//解析关键字
        const string KeyWord_ELSE_Result = " else ";//解析关键字
        const string KeyWord_ELSEIF_Result = " else if ";//解析关键字
        const string KeyWord_AND_Result = " && ";
        const string KeyWord_OR_Result = " || ";
        const string KeyWord_EQUALS_Result = " == ";
        const string KeyWord_NOEQUALS_Result = " != ";
        const string KeyWord_DAYU_Result = " > ";
        const string KeyWord_XIAOYU_Result = " < ";
        const string KeyWord_DYUDYU_Result = " >= ";
        const string KeyWord_XYUDYU_Result = " <= ";



        const string KeyWord_Count = "[消费次数]";
        /// <summary>
        /// Returns the evaluated formula as a decimal with [消费次数] set to xfCount. A null result, an
        /// unparsable result or any exception yields -99, so a formula that really evaluates to -99
        /// is indistinguishable from a failure.
        /// </summary>
        public static decimal GetResult(string formula, int xfCount, string cardName, string cc, DateTime rq)
        {
            try
            {
                string formulaText = formula;
                // CompareDay must run first, so the date marker's '#' are gone before
                // ReplaceInAndNotIn pairs the remaining '#'. The keyword pass must come after it,
                // because it turns the "=" and "OR" that ReplaceInAndNotIn emits into " == " and "
                // || ".
                CompareDay(ref formulaText);
                ReplaceInAndNotIn(ref formulaText);
                string strNewGS = GetReplaceKeyWord(formulaText);
                ReplaceFieldNameInGS(xfCount, ref strNewGS);
                object result = CustomEval.eval(strNewGS);
                if (result == null)
                {
                    return -99;
                }
                return decimal.Parse(result.ToString());
            }
            catch (Exception ex)
            {
                return -99;
            }
            finally
            { }
        }

        //查询某时间段内消费次数
        public static int GetXFCount(string cardName, string cc, DateTime rq, string dbNameStr)
        {
            int rs = 0;

            try
            {
                // Counts rows in the cyBill1Days table joined to cyDEVICE on jh, for this card and
                // cc on the calendar day of rq. dbNameStr is pasted in front of both table names
                // as text, while the filters go in as parameters. Dates are compared as yyyy-MM-dd
                // strings (CONVERT style 120), so the time of rq is ignored. Any failure returns
                // -1.
                string strSql = string.Format(@"SELECT COUNT(*) FROM {0}cyBill1Days a
                INNER JOIN {0}cyDEVICE b ON a.jh=b.JH
                WHERE CardName=@CardName AND cc=@cc AND CONVERT(VARCHAR(10),a.rq,120)=@rq",
                             dbNameStr);
                SqlParameter[] parameters = {
                    new SqlParameter("@CardName", cardName ?? ""),
                    new SqlParameter("@cc", cc ?? ""),
                    new SqlParameter("@rq", rq.ToString("yyyy-MM-dd"))
                };
                object result = DBUtility.DbHelperSQL.GetSingle(strSql, parameters);
                rs = Convert.ToInt32(result);
            }
            catch (Exception ex)
            {
                rs = -1;
            }
            finally
            {
            }
            return rs;
        }

        /// <summary>
        /// Tests a formula through the same chain as GetResult with a sample count of 2. It returns
        /// 1 when evaluation yields null, otherwise the result truncated to an integer. Exceptions
        /// reach the caller.
        /// </summary>
        public static int ValidGsText(string formula)
        {
            try
            {
                string formulaText = formula;
                int xfCount = 2;
                CompareDay(ref formulaText);
                ReplaceInAndNotIn(ref formulaText);
                string strNewGS = GetReplaceKeyWord(formulaText);
                ReplaceFieldNameInGS(xfCount, ref strNewGS);
                object result = CustomEval.eval(strNewGS);
                if (result == null)
                {
                    return 1;
                }
                return (int)decimal.Parse(result.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// 比较当前是否时间在规定内
        /// </summary>
        /// <param name="gongshi"></param>
        private static void CompareDay(ref string gongshi)
        {
            int qishi = gongshi.IndexOf("#服务器日期#");
            int jieshu = gongshi.IndexOf("#服务器日期#");
            // Every occurrence of the marker becomes today's date as yyyy-MM-dd inside single
            // quotes, so it enters the expression as quoted text.
            string now = DateTime.Today.ToString("yyyy-MM-dd");
            gongshi = gongshi.Replace("#服务器日期#", string.Format("'{0}'", now));
        }

        /// <summary>
        /// 替换包含，不包含
        /// </summary>
        /// <param name="gongshi"></param>
        private static void ReplaceInAndNotIn(ref string gongshi)
        {
            // Records where every '#' sits in the original text. After each hit the '#' is removed
            // from a working copy, and the number already removed is added back. For example,
            // "a#x#b#y#" gives 1, 3, 5, 7.
            string tempStr = "";
            int removedCount = 0;
            List<int> nPos = new List<int>();
            List<string> segments = new List<string>();
            List<string> replacements = new List<string>();
            int pos = 0;
            int length = 0;
            while (true)
            {
                if (nPos.Count == 0)
                {
                    length = gongshi.Length;
                    pos = gongshi.IndexOf("#");
                }
                else
                {
                    length = tempStr.Length;
                    pos = tempStr.IndexOf("#");
                }
                if (pos < 0)
                {
                    break;
                }
                if (nPos.Count == 0)
                {
                    tempStr = gongshi.Remove(pos, 1);
                    nPos.Add(pos);
                }
                else
                {
                    tempStr = tempStr.Remove(pos, 1);
                    nPos.Add(pos + removedCount);
                }
                removedCount++;
            }
            // Only an even, non-zero number of '#' is rewritten; an odd count leaves the formula
            // untouched. Consecutive pairs bound each segment, '#' included.
            if (nPos.Count % 2 == 0 && nPos.Count > 0)
            {
                int nCount = nPos.Count / 2;
                string strContent = "";
                int posi1 = 0;
                int posi2 = 0;
                int posNum = 0;
                string tempInOut = "";
                string tempValue = "";
                string tempNew = "";
                for (int i = 1; i <= nCount; i++)
                {
                    posi1 = nPos[i * 2 - 2];
                    posi2 = nPos[i * 2 - 1];
                    posNum = posi2 - posi1 + 1;
                    tempNew = "";
                    strContent = gongshi.Substring(posi1, posNum);
                    segments.Add(strContent);
                    // "#[f]包含(1,2)#" has mPos 3, so the field is "[f]" and the values are "1,2",
                    // giving "(  [f] = 1 OR [f] = 2 )".
                    if (strContent.IndexOf("]包含(") >= 0)
                    {
                        tempNew = "1=2 ";
                        int mPos = strContent.IndexOf("]包含(");
                        tempInOut = strContent.Substring(1, mPos);
                        tempValue = strContent.Substring(mPos + 4, strContent.Length - (mPos + 5) - 1);
                        string[] aString = tempValue.Split(',');
                        for (int j = 0; j < aString.Length; j++)
                        {
                            if (j == 0)
                            {
                                tempNew = " " + tempInOut + " = " + aString[j];
                            }
                            else
                            {
                                tempNew += " OR " + tempInOut + " = " + aString[j];
                            }
                        }
                        replacements.Add("( " + tempNew + " )");
                    }
                    else if (strContent.IndexOf("]不包含(") >= 0)
                    {
                        // 不包含 is one character longer, hence the extra offsets: "#[f]不包含(1,2)#"
                        // also yields "1,2". The OR chain is then negated with "!(".
                        int mPos = strContent.IndexOf("]不包含(");
                        tempInOut = strContent.Substring(1, mPos);
                        tempValue = strContent.Substring(mPos + 4 + 1, strContent.Length - (mPos + 5) - 2);
                        string[] aString = tempValue.Split(',');
                        for (int j = 0; j < aString.Length; j++)
                        {
                            if (j == 0)
                            {
                                tempNew = " " + tempInOut + " = " + aString[j];
                            }
                            else
                            {
                                tempNew += " OR " + tempInOut + " = " + aString[j];
                            }
                        }
                        replacements.Add("!( " + tempNew + " )");
                    }
                    else
                    {
                        // Segments with neither keyword map to themselves and keep their '#'.
                        replacements.Add(strContent);
                    }
                }
                // Replacement is by matching text, not position, so every identical copy of a
                // segment is rewritten at once.
                for (int i = 1; i <= replacements.Count; i++)
                {
                    posi1 = nPos[i * 2 - 2];
                    posi2 = nPos[i * 2 - 1];
                    posNum = posi2 - posi1 + 1;
                    gongshi = gongshi.Replace(segments[i - 1], replacements[i - 1]);
                }
            }
        }

        /// <summary>
        /// 替换关键字
        /// </summary>
        /// <param name="gongshi"></param>
        /// <returns></returns>
        private static string GetReplaceKeyWord(string gongshi)
        {
            // The replacement helper trims its key, so " = " acts as a bare "=" and would split
            // every "!=", ">=" and "<=". Those operators are first swapped to bracketed keywords,
            // then the "=" pass runs, and at the end the bracketed forms turn back into operators.
            // For example, "a >= 1" becomes "a [大于等于] 1", is untouched by the "=" pass, and ends
            // as "a  >=  1".
            string strNewGS = gongshi;
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_IF, KeyWord_IF_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_ELSE, KeyWord_ELSE_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_NOEQUALS1, KeyWord_NOEQUALS);//先替换掉关键字中的等于

            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_DYUDYU_Result, KeyWord_DYUDYU);//先替换掉关键字中的等于
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_XYUDYU_Result, KeyWord_XYUDYU);//先替换掉关键字中的等于

            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_EQUALS1, KeyWord_EQUALS_Result);//先替换掉关键字中的等于

            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_IF1, KeyWord_IF_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_ELSE1, KeyWord_ELSE_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_ELSEIF, KeyWord_ELSEIF_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_AND, KeyWord_AND_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_OR, KeyWord_OR_Result);
            // "and", "or", "AND" and "OR" are replaced case-sensitively wherever they occur in the
            // text.
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_AND1, KeyWord_AND_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_OR1, KeyWord_OR_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_AND2, KeyWord_AND_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_OR2, KeyWord_OR_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_EQUALS, KeyWord_EQUALS_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_NOEQUALS, KeyWord_NOEQUALS1);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_DAYU, KeyWord_DAYU_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_XIAOYU, KeyWord_XIAOYU_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_DYUDYU, KeyWord_DYUDYU_Result);
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_XYUDYU, KeyWord_XYUDYU_Result);
            return strNewGS;
        }

        /// <summary>
        /// Replaces every occurrence of the trimmed key. The result is returned once the untrimmed
        /// key no longer appears after position 0 in it.
        /// </summary>
        private static string GetReplaceKeyWord(string gongshi, string strKeyWord, string replaceWord)
        {
            while (true)
            {
                string strNewGS = gongshi.Replace(strKeyWord.Trim(), replaceWord);
                if (strNewGS.IndexOf(strKeyWord) > 0)//判断是否还有关键字，有递归调用
                {
                    continue;
                }
                else
                {
                    return strNewGS;
                }
            }
        }
        private static void ReplaceFieldNameInGS(int xfCount, ref string strNewGS)
        {
            // [消费次数] becomes the digits of xfCount, so 3 gives "3".
            strNewGS = GetReplaceKeyWord(strNewGS, KeyWord_Count, xfCount.ToString());          
        }
        /// <summary>
        /// 得到当前实体类中指定属性的值
        /// </summary>
        /// <param name="FieldName">属性名</param>
        /// <param name="obj">当前实体类</param>
        /// <returns>属性值</returns>
        public static string GetModelValue(string FieldName,object obj)
        {
            // Returns the named public property as text. A missing property (GetProperty gives
            // null), a getter exception, or a null or empty value all return null.
            try
            {
                Type type = obj.GetType();
                object value = type.GetProperty(FieldName).GetValue(obj, null);
                string text = System.Convert.ToString(value);
                if (String.IsNullOrEmpty(text)) return null;
                return text;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// 给当前实体类中指定属性赋值
        /// </summary>
        /// <param name="FieldName">赋值字段</param>
        /// <param name="FieldValue">赋值</param>
        /// <param name="obj">当前实体类</param>
        public static void SetModelValue(string FieldName, string FieldValue, object obj)
        {
            try
            {
                // Assigns FieldValue as a string to the writable property with that name. If that
                // throws, for example for a non-string property, the empty string is tried
                // instead, and an exception from that retry reaches the caller.
                System.Reflection.PropertyInfo[] propertys = obj.GetType().GetProperties();
                foreach (System.Reflection.PropertyInfo pi in propertys)
                {
                    if (pi.CanWrite && pi.Name == FieldName)
                    {
                        try
                        {
                            pi.SetValue(obj, FieldValue, null);
                        }
                        catch
                        {
                            pi.SetValue(obj, "", null);
                        }
                    }
                }
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
}
