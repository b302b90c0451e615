namespace ZenvoZa
{
    /// <summary>
    /// Console message levels; ConsoleManager.GetColor maps each to its colour.
    /// </summary>
    public enum StatusLevel
    {
        Free,
        Normal,
        Warning,
        Error,
        Link,
        Note,
        Void
    }

    /// <summary>
    /// Tray icon states; TrayNotifier shows one icon per state.
    /// </summary>
    public enum TrayStatus
    {
        Normal,
        Warning,
        Error
    }

    /// <summary>
    /// Invoice type, numbered as the TaxCore API numbers it (InvoiceCoder also accepts the number as text).
    /// </summary>
    public enum IT
    {
        Normal = 0,
        ProForma = 1,
        Copy = 2,
        Training = 3,
        Advance = 4
    }

    /// <summary>
    /// Transaction type, numbered as the TaxCore API numbers it.
    /// </summary>
    public enum TT
    {
        Sale = 0,
        Refund = 1
    }

    /// <summary>
    /// Command types that TaxCore.API sends to the SDC, numbered as the TaxCore API numbers them.
    /// </summary>
    public enum CommandsType
    {
        SetTaxRates = 0,
        SetTimeServerUrl = 1,
        SetVerificationURL = 2,
        ForwardProofOfAudit = 5,
        SetTaxCoreConfiguration = 7,
        ForwardSecureElementDirective = 8
    }
}
