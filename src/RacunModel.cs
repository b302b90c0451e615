/*
 * Carries the issue date-time and a nested pair of options as strings, each defaulting to null.
 */
using System.Collections.Generic;

namespace ZenvoZa
{
    public partial class RacunModel
    {
        public string dateAndTimeOfIssue { get; set; } = null;

        public class InlineModel
        {
            public string omitQRCodeGen { get; set; } = null;
            public string omitTextualRepresentation { get; set; } = null;
        }




    }
}
