/*
 * Holds the package values read from worksheet row 2, plus the derived file name, the creation
 * date and the fixed SMO written into ZGLV.
 */
namespace ExcelToXmlConverter.Models
{
    public class Header
    {
        public string? CODEM { get; set; }
        public string? DATE_F { get; set; }
        public string? NAME_F { get; set; }
        public string? SMO { get; set; }
        public string? INN { get; set; }
        public string? KPP { get; set; }
        public string? YEAR { get; set; }
        public string? MONTH { get; set; }
        public string? N_PACK { get; set; }
    }
}
