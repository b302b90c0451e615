namespace ZenvoZa
{
    /// <summary>
    /// The registration store's own values that AppConfiguration and ProgramFunctions read. Its key
    /// check is in no file, so nothing here registers or grants a licence; the demo state stays in
    /// GLOBALS.DEMO, NEAR_END_LICENS and RemDays.
    /// </summary>
    internal static class Register
    {
        /// <summary>
        /// Expiry date (yyyyMMdd) that stands for a registration without end; the config file
        /// keeps it as "-".
        /// </summary>
        internal static readonly string LastDate = "99991231";

        internal static bool VipStatus = false;

        /// <summary>
        /// Sets GLOBALS.RemDays to the days left until AppConfiguration.RegExpDate, or -1 when that
        /// date is missing or malformed.
        /// </summary>
        internal static void RemainingDays()
        {
            if (Operations.CheckIfStringyyyyMMddIsCorrectDateTime(AppConfiguration.RegExpDate))
                GLOBALS.RemDays = (Operations.ConvertyyyyMMddStringToDateTime(AppConfiguration.RegExpDate) - System.DateTime.Today).Days;
            else
                GLOBALS.RemDays = -1;
        }
    }
}
