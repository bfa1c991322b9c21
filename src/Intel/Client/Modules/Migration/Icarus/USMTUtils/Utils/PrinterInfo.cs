/*
 * Holds one printer's name and whether it is picked.
 */
namespace USMTUtils
{
    public class PrinterInfo
    {
        public string PrinterName { set; get; }
        public bool IsSelected { set; get; }
    }
}
