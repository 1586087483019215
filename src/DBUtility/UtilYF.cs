namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>MD5 of the UTF-8 text, upper-case hex.</summary>
        public static string YFEncode(string str)
        {
            return GetMD5LowerCode(str).ToUpper();
        }
    }
}
