using System;

namespace LeaveMessageMVC.MVC.BusinessLogicLayer.SomeFunctions
{
    /// <summary>
    /// 这是一个格式化文本的操作类
    /// </summary>
    public static class FormatString
    {
        /// <summary>
        /// 这是一个文本格式化的方法
        /// </summary>
        /// <param name="oldStr">需要格式化的文本</param>
        /// <returns>格式化之后的新文本</returns>
        public static string FormatStr(string oldStr)
        {
            string ReturnString = oldStr;
            // Angle brackets are escaped first so the markup added below is not escaped in turn.
            ReturnString = ReturnString.Replace("<", "&lt;");
            ReturnString = ReturnString.Replace(">", "&gt;");
            // Only CRLF pairs become line breaks; a lone LF is left as it is.
            ReturnString = ReturnString.Replace("\r\n", "<br>");
            ReturnString = ReturnString.Replace("\t", "&nbsp;&nbsp;&nbsp;");
            // Spaces are replaced last so the spaces inside no markup produced above are affected;
            // for example "a  b" becomes "a&nbsp;&nbsp;b".
            ReturnString = ReturnString.Replace(" ", "&nbsp;");
            return ReturnString;
        }
    }
}
