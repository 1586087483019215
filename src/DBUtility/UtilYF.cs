namespace DBUtility
{
    public static partial class Util
    {
        /// <summary>云帆加密: the MD5 digest of the UTF-8 text as hex (the WO cloud's sign, device tokens).</summary>
        public static string YFEncode(string str)
        {
            return GetMD5LowerCode(str);
        }
    }
}
