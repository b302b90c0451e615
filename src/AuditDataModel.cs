using System;

namespace ZenvoZa
{
    public class AuditDataModel
    {
        /// <summary>
        /// Both start initialized, so a new instance never has a null request or result.
        /// </summary>
        public FRacunModel request { get; set; } = new FRacunModel();
        public OdgovorModel result { get; set; } = new OdgovorModel();
    }

    public class AuditPackData
    {
        public Int32 Id { get; set; }
        public string AuditData { get; set; }
        public string Guid { get; set; }
        public string InvNum { get; set; }
        public Byte InAudit { get; set; }
    }
}
