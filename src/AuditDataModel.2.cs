namespace ZenvoZa
{
    /// <summary>
    /// Pairs an invoice request with its response so both can be stored together.
    /// </summary>
    public class AuditDataModel
    {
        public FRacunModel request { get; set; } = new FRacunModel();
        public OdgovorModel result { get; set; } = new OdgovorModel();
    }
}
