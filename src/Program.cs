/*
 * Runs the console conversion. Main locates the in and out folders, lists the top-level .xlsx
 * files and passes each one to ProcessFile. ProcessFile reads the header values and person rows
 * from the first worksheet and hands them to DataValidator. It then rewrites birth dates to ISO
 * form, writes the XML register, zips it into the out folder and deletes the loose XML. A file
 * that fails validation produces no output, and an exception in one file is printed while the loop
 * goes on.
 */
namespace ExcelToXmlConverter
{
    using ClosedXML.Excel;
    using ExcelToXmlConverter.Models;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Compression;
    using System.Xml;
    using System.Text;


    internal class Program
    {
        /// <summary>
        /// Static fields are initialised in textual order, so BaseFolder is resolved before the two
        /// paths built from it.
        /// </summary>
        private static readonly string BaseFolder = FindBaseFolder();
        private static readonly string InputFolder = Path.Combine(BaseFolder, "in");
        private static readonly string OutputFolder = Path.Combine(BaseFolder, "out");
        
        static void Main(string[] args)
        {
            
            Console.WriteLine("=== Конвертер Excel ===\n");
            
            try
            {
                // Returning here ends Main at once, so the key prompt after the try block is not
                // shown.
                if (!Directory.Exists(InputFolder))
                {
                    Console.WriteLine($"Папка не найдена: {InputFolder}");
                    return;
                }

                if (!Directory.Exists(OutputFolder))
                    Directory.CreateDirectory(OutputFolder);

                var files = Directory.GetFiles(InputFolder, "*.xlsx", SearchOption.TopDirectoryOnly);
                Console.WriteLine($"\nНайдено XLSX файлов: {files.Length}\n");

                if (files.Length == 0)
                {
                    Console.WriteLine($"XLSX файлы не найдены в папке: {InputFolder}");
                    return;
                }

                foreach (var file in files)
                {
                    Console.WriteLine($" {Path.GetFileName(file)}");
                }

                Console.WriteLine();

                int successCount = 0;
                int errorCount = 0;

                // Each file has its own try block, so one broken workbook is reported and the rest
                // still run. Rejected files return normally and are counted in successCount.
                foreach (var excelFile in files)
                {
                    try
                    {
                        ProcessFile(excelFile);
                        successCount++;
                    }
                    catch (Exception ex)
                    {
                        errorCount++;
                        Console.WriteLine($"Ошибка: {ex.Message}\n");
                    }
                }

         
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Критическая ошибка: {ex.Message}");
            }
            
            Console.WriteLine("\nНажмите любую клавишу...");
            Console.ReadKey();
        }

        /// <summary>
        /// Walks up from the running assembly's directory and returns the first directory that has
        /// an in or an out subfolder. If no directory up to the root has one, it falls back to the
        /// assembly's own directory, so the program also runs from a build folder several levels
        /// below in.
        /// </summary>
        static string FindBaseFolder()
        {
            string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string current = Path.GetDirectoryName(exePath);

            while (current != null)
            {
                string inPath = Path.Combine(current, "in");
                string outPath = Path.Combine(current, "out");

                if (Directory.Exists(inPath) || Directory.Exists(outPath))
                {
                    return current;
                }
                current = Path.GetDirectoryName(current);
            }

            return Path.GetDirectoryName(exePath);
        }

        static void ProcessFile(string excelPath)
        {
            // The workbook is opened twice. The header is read first because each record's period
            // dates are built from the header YEAR.
            var header = ReadHeaderData(excelPath);
            var records = ReadPersonData(excelPath, header);

            string fileName = Path.GetFileName(excelPath);

            // An empty list returns without error, so Main counts the file as processed although
            // nothing is written.
            if (records.Count == 0)
            {
                Console.WriteLine("Нет данных для конвертации!");
                return;
            }

            // Общие проверки
            if (!DataValidator.ValidateRecordFields(records))
            {
                Console.WriteLine($"\nФайл {fileName} отклонён. XML не создан.\n");
                return;
            }

            // Проверки на равенство полей
            if (!DataValidator.ValidateConsistency(header, records))
            {
                Console.WriteLine($"\n⛔ Файл {fileName} отклонён. XML не создан.\n");
                return;
            }

            // Dates are rewritten only after both checks, because ValidateRecordFields parses the
            // dd.MM.yyyy form and would reject the converted text. After validation every BIRTHDAY
            // parses, so each one becomes yyyy-MM-dd.
            foreach (var r in records)
            {
                if (!string.IsNullOrWhiteSpace(r.BIRTHDAY))
                {
                    var datePart = r.BIRTHDAY.Split(' ')[0].Trim();
                    if (DateTime.TryParseExact(datePart,
                        "dd.MM.yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None,
                        out var parsed))
                        r.BIRTHDAY = parsed.ToString("yyyy-MM-dd");
                }
            }


            // NAME_F names both the XML entry and the archive. A later workbook with the same
            // code, year, month and package number therefore replaces the earlier archive.
            string baseFileName = header.NAME_F;
            string xmlFileName = baseFileName + ".xml";
            string zipFileName = baseFileName + ".zip";

            string xmlPath = Path.Combine(OutputFolder, xmlFileName);
            string zipPath = Path.Combine(OutputFolder, zipFileName);

            CreateXml(header, records, xmlPath);
            ShowXmlPreview(xmlPath);

            CreateZipArchive(xmlPath, zipPath, xmlFileName);

            // Only the zip stays in the out folder. If writing or zipping throws, this line is
            // skipped and the XML file remains.
            File.Delete(xmlPath);

            Console.WriteLine($"Успешно: {xmlFileName} -> {zipFileName}\n");
        }
        /// <summary>
        /// Reads the package values from row 2, columns 1 to 6, of the first worksheet, sets DATE_F
        /// from the workbook file's creation time, and builds NAME_F.
        /// </summary>
        private static Header ReadHeaderData(string excelPath)
        {
            var header = new Header();

            using (var workbook = new XLWorkbook(excelPath))
            {
                var ws = workbook.Worksheet(1);

                header.CODEM = GetCellValue(ws, 2, 1) ?? "";
                header.INN = GetCellValue(ws, 2, 2) ?? "";
                header.KPP = GetCellValue(ws, 2, 3) ?? "";
                header.YEAR = GetCellValue(ws, 2, 4) ?? DateTime.Now.Year.ToString();
                header.MONTH = GetCellValue(ws, 2, 5) ?? DateTime.Now.Month.ToString();
                header.N_PACK = GetCellValue(ws, 2, 6) ?? "1";

                var fileInfo = new FileInfo(excelPath);
                header.DATE_F = fileInfo.CreationTime.ToString("yyyy-MM-dd");

                header.SMO = "34";

                // The name uses the last two digits of YEAR, MONTH padded to two and N_PACK padded
                // to three: CODEM 123456, YEAR 2024, MONTH 3 and N_PACK 7 give
                // W01T34M123456_2403007.
                string yearSuffix = header.YEAR.Length >= 2 ? header.YEAR.Substring(header.YEAR.Length - 2) : header.YEAR;
                string paddedMonth = header.MONTH.PadLeft(2, '0');
                string paddedPack = header.N_PACK.PadLeft(3, '0');

                header.NAME_F = $"W01T{header.SMO}M{header.CODEM}_{yearSuffix}{paddedMonth}{paddedPack}";
            }

            return header;
        }

        /// <summary>
        /// Scans the first worksheet from row 1 to the last used row, with column 7 as the surname.
        /// Rows where that cell is blank, equals the title Фамилия, or contains --- are skipped.
        /// Every other row becomes one Record, with columns 1 to 6 holding the per-row codes and
        /// columns 8 to 13 the personal fields.
        /// </summary>
        static List<Record> ReadPersonData(string excelPath, Header header)
        {
            var records = new List<Record>();

            using (var workbook = new XLWorkbook(excelPath))
            {
                var ws = workbook.Worksheet(1);

                // With no used rows the null-conditional yields null, and the scan falls back to
                // 100 rows.
                int lastRow = ws.LastRowUsed()?.RowNumber() ?? 100;
                // The printed total is the last used row minus one title row, so it can differ
                // from the number of records kept.
                Console.WriteLine($"Всего записей в файле: {lastRow - 1}");

                bool isPastSeparator = false;
                int emptyRowCount = 0;

                for (int row = 1; row <= lastRow; row++)
                {
                    // Column G (7) = surname
                    string surname = GetCellValue(ws, row, 7);

                    // Skip title row
                    if (string.IsNullOrWhiteSpace(surname) || surname == "Фамилия" || surname.Contains("---"))
                    {
                        if (surname.Contains("---")) isPastSeparator = true;
                        continue;
                    }
                    if (!isPastSeparator)
                    {
                        if (string.IsNullOrWhiteSpace(surname))
                        {
                            emptyRowCount++;
                            if (emptyRowCount >= 5)
                            {
                                break;
                            }
                            continue;
                        }
                    }
                    emptyRowCount = 0;

                    string name = GetCellValue(ws, row, 8);
                    string patronymic = GetCellValue(ws, row, 9);
                    string birthday = GetCellValue(ws, row, 10);
                    string snils = GetCellValue(ws, row, 11);
                    string policyNumber = GetCellValue(ws, row, 12);
                    string passport = GetCellValue(ws, row, 13);

                    // The passport text is split before validation. Ten or more characters give a
                    // four-character series and a six-character number, so 1234567890 gives 1234
                    // and 567890. Five to nine characters keep everything after the fourth as the
                    // number, and four or fewer leave the number empty.
                    string docSeries = passport.Length >= 4 ? passport.Substring(0, 4) : "";
                    string docNumber = passport.Length >= 10 ? passport.Substring(4, 6) : (passport.Length > 4 ? passport.Substring(4) : "");

                    // ZAP numbers the kept records from 1 without gaps, and each record gets a
                    // fresh upper-case GUID, later written as IDPAC. NUM_P and ENP both take
                    // column 12, and SEX, TYPE_P, DOCTYPE and MR are the same for every record.
                    // DATE_B and DATE_E are built from the header YEAR, not from the row's own
                    // YEAR.
                    var record = new Record
                    {
                        CODEM = GetCellValue(ws, row, 1) ?? "",
                        INN = GetCellValue(ws, row, 2) ?? "",
                        KPP = GetCellValue(ws, row, 3) ?? "",
                        YEAR = GetCellValue(ws, row, 4) ?? "",
                        MONTH = GetCellValue(ws, row, 5) ?? "",
                        N_PACK = GetCellValue(ws, row, 6) ?? "",

                        ZAP = (records.Count + 1).ToString(),
                        UUID = Guid.NewGuid().ToString().ToUpper(),

                        SURNAME = surname,
                        NAME = name,
                        PATRONYMIC = patronymic,
                        BIRTHDAY = birthday?.Trim() ?? "",
                        SEX = "0",
                        SS = snils?.Trim() ?? "",
                        TYPE_P = "3",
                        NUM_P = policyNumber ?? "",
                        ENP = policyNumber ?? "",
                        DOCTYPE = "14",
                        PASSPORT = GetCellValue(ws, row, 13) ?? "",
                        DOCSER = docSeries,
                        DOCNUM = docNumber,

                        MR = "Волгоград",
                        DATE_B = header.YEAR + "-01-01",
                        DATE_E = header.YEAR + "-04-01"
                    };

                    records.Add(record);

                    Console.WriteLine($"ZAP={record.ZAP}: {record.SURNAME} {record.NAME} {record.PATRONYMIC}");
                }
            }

            return records;
        }

        /// <summary>
        /// Returns the cell's trimmed text, or an empty string for an empty cell or when reading
        /// the cell throws, so callers always get a string.
        /// </summary>
        static string? GetCellValue(IXLWorksheet ws, int row, int col)
        {
            try
            {
                var cell = ws.Cell(row, col);
                if (cell.IsEmpty()) return "";

                string str = cell.GetValue<string>();
                return str?.Trim() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Writes an indented UTF-8 document with a declaration. A ZL_LIST root holds one ZGLV
        /// block with VERSION 3.0 and the header values, then one PERSONS element per record in
        /// list order, each ending with a PERIOD that nests DATE_B and DATE_E. Disposing the writer
        /// flushes the file before CreateZipArchive reads it.
        /// </summary>
        static void CreateXml(Header header, List<Record> records, string xmlPath)
        {
            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "  ",
                Encoding = Encoding.UTF8,
                OmitXmlDeclaration = false
            };

            using (var writer = XmlWriter.Create(xmlPath, settings))
            {
                writer.WriteStartDocument();
                writer.WriteStartElement("ZL_LIST");

                writer.WriteStartElement("ZGLV");
                writer.WriteElementString("VERSION", "3.0");
                writer.WriteElementString("CODEM", header.CODEM);
                writer.WriteElementString("DATE_F", header.DATE_F);
                writer.WriteElementString("NAME_F", header.NAME_F);
                writer.WriteElementString("SMO", header.SMO);
                writer.WriteElementString("INN", header.INN);
                writer.WriteElementString("KPP", header.KPP);
                writer.WriteElementString("YEAR", header.YEAR);
                writer.WriteElementString("MONTH", header.MONTH);
                writer.WriteElementString("N_PACK", header.N_PACK);
                writer.WriteEndElement();

                foreach (var record in records)
                {
                    writer.WriteStartElement("PERSONS");

                    WriteElement(writer, "ZAP", record.ZAP);
                    WriteElement(writer, "IDPAC", record.UUID);
                    WriteElement(writer, "SURNAME", record.SURNAME);
                    WriteElement(writer, "NAME", record.NAME);
                    WriteElement(writer, "PATRONYMIC", record.PATRONYMIC);
                    WriteElement(writer, "BIRTHDAY", record.BIRTHDAY);
                    WriteElement(writer, "SEX", record.SEX);
                    WriteElement(writer, "SS", record.SS);
                    WriteElement(writer, "TYPE_P", record.TYPE_P);
                    WriteElement(writer, "NUM_P", record.NUM_P);
                    WriteElement(writer, "ENP", record.ENP);
                    WriteElement(writer, "DOCTYPE", record.DOCTYPE);
                    WriteElement(writer, "DOCSER", record.DOCSER);
                    WriteElement(writer, "DOCNUM", record.DOCNUM);
                    WriteElement(writer, "MR", record.MR);

                    writer.WriteStartElement("PERIOD");
                    WriteElement(writer, "DATE_B", record.DATE_B);
                    WriteElement(writer, "DATE_E", record.DATE_E);
                    writer.WriteEndElement();

                    writer.WriteEndElement();
                }

                writer.WriteEndElement();
                writer.WriteEndDocument();
            }
        }

        /// <summary>
        /// Null values become empty elements, so every PERSONS entry has the same set of children.
        /// </summary>
        static void WriteElement(XmlWriter writer, string name, string? value)
        {
            writer.WriteElementString(name, value ?? "");
        }

        /// <summary>
        /// ZipArchiveMode.Create creates the file as new and fails if it already exists, so an
        /// earlier archive with that name is deleted first. The entry gets the bare XML file name,
        /// so the archive has no folders.
        /// </summary>
        static void CreateZipArchive(string xmlPath, string zipPath, string xmlFileName)
        {
            if (File.Exists(zipPath))
                File.Delete(zipPath);

            using (var archive = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                archive.CreateEntryFromFile(xmlPath, xmlFileName, CompressionLevel.Optimal);
            }
        }

        /// <summary>
        /// Prints at most maxLines lines of the XML file, then the number of lines left out and the
        /// file size in bytes. It needs the file still at xmlPath.
        /// </summary>
        static void ShowXmlPreview(string xmlPath, int maxLines = 35)
        {
            string[] lines = File.ReadAllLines(xmlPath);
            int displayLines = Math.Min(lines.Length, maxLines);

            Console.WriteLine("\n=== Превью XML ===");
            for (int i = 0; i < displayLines; i++)
                Console.WriteLine(lines[i]);

            if (lines.Length > maxLines)
                Console.WriteLine($"... ещё {lines.Length - maxLines} строк");

            Console.WriteLine($"\n Размер файла: {new FileInfo(xmlPath).Length} байт");
        }
    }
}
