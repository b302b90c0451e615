namespace ZenvoZa
{
    /// <summary>
    /// Command taken from the portal; commandId is used in the acknowledgment URL.
    /// </summary>
    public class TaxCoreCommand
    {
        public string commandId { get; set; }
        public CommandsType type { get; set; }
        public string payload { get; set; }
        public string uid { get; set; }
    }
}
