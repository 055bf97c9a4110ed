/*
 * Holds one patient row as read from the worksheet, together with fixed and derived values. Every
 * property is a nullable string, and the XML writer turns null into an empty element.
 */
namespace ExcelToXmlConverter.Models
{
    public class Record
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
        public string? ZAP { get; set; }
        public string? UUID { get; set; }
        public string? SURNAME { get; set; }
        public string? NAME { get; set; }
        public string? PATRONYMIC { get; set; }
        public string? BIRTHDAY { get; set; }
        public string? SEX { get; set; }
        public string? SS { get; set; }
        public string? TYPE_P { get; set; }
        public string? NUM_P { get; set; }
        public string? ENP { get; set; }
        /// <summary>
        /// PASSPORT keeps the full value for validation, while DOCSER and DOCNUM hold its split
        /// parts for the XML.
        /// </summary>
        public string? PASSPORT { get; set; }
        public string? DOCTYPE { get; set; }
        public string? DOCSER { get; set; }
        public string? DOCNUM { get; set; }
        public string? MR { get; set; }
        public string? DATE_B { get; set; }
        public string? DATE_E { get; set; }
    }
}
