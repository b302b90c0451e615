/*
 * Plain property holder for one audit record, with no logic of its own.
 */
namespace ZenvoZa
{
    public class AuditPackData
    {
        public int Id { get; set; }
        public string AuditData { get; set; }
        public string Guid { get; set; }
        public string InvNum { get; set; }
        public byte InAudit { get; set; }
    }
}
