using System;
using System.Globalization;

namespace ZenvoZa
{
    /// <summary>
    /// Small text and date helpers used by the registration code.
    /// </summary>
    internal static class Operations
    {
        /// <summary>
        /// The last Length characters of Text, or all of it when it is shorter.
        /// </summary>
        internal static string RightStr(string Text, int Length)
        {
            return Text.Length <= Length ? Text : Text.Substring(Text.Length - Length);
        }

        internal static bool CheckIfStringyyyyMMddIsCorrectDateTime(string Text)
        {
            return DateTime.TryParseExact(Text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        internal static DateTime ConvertyyyyMMddStringToDateTime(string Text)
        {
            return DateTime.ParseExact(Text, "yyyyMMdd", CultureInfo.InvariantCulture);
        }
    }
}
