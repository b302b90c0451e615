/*
 * Holds four string columns, each a settable property with no logic.
 */
namespace ZenvoZa
{
    class Columns
    {
        public string Col1 { get; set; }
        public string Col2 { get; set; }
        public string Col3 { get; set; }
        public string Col4 { get; set; }
    }
}
