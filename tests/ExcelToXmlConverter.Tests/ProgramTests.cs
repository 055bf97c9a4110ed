/*
 * Runs the converter's jobs through Program as Main joins them: ProcessFile with the folders that
 * FindBaseFolder gives, and the built program itself for Main's loop over in/. An in/ folder is made
 * beside the test assembly first, so FindBaseFolder stops there and the user's folders stay untouched.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Xml.Linq;
using ClosedXML.Excel;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExcelToXmlConverter.Tests
{
    /// <summary>
    /// Every test here shares Program's static folders and swaps Console.Out, which is why the
    /// assembly turns off parallel test runs.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// This is the file name the tests expect for the header values that Person gives; the ZGLV
        /// check shows it equals NAME_F.
        /// </summary>
        const string NameF = "W01T34M340001_2403007";
        static readonly Type Program = typeof(DataValidator).Assembly.GetType("ExcelToXmlConverter.Program")!;
        static readonly string InputFolder;
        static readonly string OutputFolder;

        static ProgramTests()
        {
            // Reading Program's static fields runs its type initializer, so in/ must exist before
            // the first Folder call.
            Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "in"));
            InputFolder = Folder("InputFolder");
            OutputFolder = Folder("OutputFolder");
            // This makes sure the folder exists, because the tests list its files and delete them.
            Directory.CreateDirectory(OutputFolder);
        }

        /// <summary>
        /// This reads a private static string of Program by name; a misspelt name makes GetField
        /// return null and the access throw.
        /// </summary>
        static string Folder(string field) =>
            (string)Program.GetField(field, BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;

        /// <summary>
        /// The thirteen cells follow the record's field order: index 2 is KPP, index 6 is the
        /// surname under the column-7 header, index 10 is SS.
        /// </summary>
        static string[] Person(string surname, string birthday, string passport) =>
            ["340001", "3444000000", "344401001", "2024", "03", "7",
             surname, "Иван", "Петрович", birthday, "123-456-789 12", "3400000000000001", passport];

        static string Workbook(string folder, string name, params string[][] rows)
        {
            string path = Path.Combine(folder, name);
            using var workbook = new XLWorkbook();
            var ws = workbook.AddWorksheet("Лист1");
            ws.Cell(1, 7).Value = "Фамилия";
            // Row 1 holds only the header, so the data starts at row 2 and column 1.
            for (int r = 0; r < rows.Length; r++)
                for (int c = 0; c < rows[r].Length; c++)
                    ws.Cell(r + 2, c + 1).Value = rows[r][c];
            workbook.SaveAs(path);
            return path;
        }

        static string ProcessFile(params string[][] rows)
        {
            // Stale files are cleared so that the later checks see only this run's output; the
            // workbook is put in a fresh temp folder, outside in/.
            foreach (var file in Directory.GetFiles(OutputFolder)) File.Delete(file);
            string path = Workbook(Directory.CreateTempSubdirectory().FullName, "book.xlsx", rows);
            return TestConsole.Capture(() =>
                Program.GetMethod("ProcessFile", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, [path]));
        }

        [Fact]
        public void GoodWorkbookBecomesZippedRegister()
        {
            string output = ProcessFile(
                Person("Иванов", "15.04.1985", "1234567890"),
                Person("Петрова", "01.12.1990", "4321098765"));

            Assert.Equal([NameF + ".zip"], Directory.GetFiles(OutputFolder).Select(Path.GetFileName));
            using var zip = ZipFile.OpenRead(Path.Combine(OutputFolder, NameF + ".zip"));
            var entry = Assert.Single(zip.Entries);
            Assert.Equal(NameF + ".xml", entry.FullName);
            var root = XDocument.Load(entry.Open()).Root!;
            var zglv = root.Element("ZGLV")!;
            // The header values come from the row data, with NAME_F placed in second position.
            Assert.Equal(["340001", NameF, "3444000000", "344401001", "2024", "03", "7"],
                new[] { "CODEM", "NAME_F", "INN", "KPP", "YEAR", "MONTH", "N_PACK" }.Select(n => zglv.Element(n)!.Value));
            var persons = root.Elements("PERSONS").ToList();
            Assert.Equal(["1", "2"], persons.Select(p => p.Element("ZAP")!.Value));
            Assert.Equal(["Иванов", "Петрова"], persons.Select(p => p.Element("SURNAME")!.Value));
            // BIRTHDAY is converted from dd.MM.yyyy to yyyy-MM-dd, so 15.04.1985 becomes
            // 1985-04-15.
            Assert.Equal("1985-04-15", persons[0].Element("BIRTHDAY")!.Value);
            // Passport "4321098765" is split into its first four digits for DOCSER and the
            // remaining six for DOCNUM.
            Assert.Equal("4321", persons[1].Element("DOCSER")!.Value);
            Assert.Equal("098765", persons[1].Element("DOCNUM")!.Value);

            Assert.Contains("=== Превью XML ===", output);
            Assert.Contains("<ZL_LIST>", output);
            // The preview is cut short and reports how many lines it left out.
            Assert.Matches(@"\.\.\. ещё \d+ строк", output);
            Assert.Matches(@"Размер файла: \d+ байт", output);
        }

        [Fact]
        public void BadFieldWritesNothing()
        {
            var row = Person("Иванов", "15.04.1985", "1234567890");
            // This SS lacks the dashes and space of the valid "123-456-789 12".
            row[10] = "12345678912";

            Assert.Contains("СНИЛС", ProcessFile(row));
            Assert.Empty(Directory.GetFiles(OutputFolder));
        }

        [Fact]
        public void LaterRowDifferingFromRowTwoWritesNothing()
        {
            var second = Person("Петрова", "01.12.1990", "4321098765");
            // Only KPP differs from the first data row, yet the whole file is rejected.
            second[2] = "344401002";

            Assert.Contains("КПП", ProcessFile(Person("Иванов", "15.04.1985", "1234567890"), second));
            Assert.Empty(Directory.GetFiles(OutputFolder));
        }

        [Fact]
        public void MainReportsBrokenWorkbookAndConvertsTheNext()
        {
            // Both folders are emptied so that Main finds only these two workbooks; broken.xlsx is
            // plain text with an .xlsx name.
            foreach (var folder in new[] { InputFolder, OutputFolder })
                foreach (var file in Directory.GetFiles(folder)) File.Delete(file);
            File.WriteAllText(Path.Combine(InputFolder, "broken.xlsx"), "not a workbook");
            Workbook(InputFolder, "good.xlsx", Person("Иванов", "15.04.1985", "1234567890"));

            // Standard input is redirected, so Main's closing ReadKey throws instead of waiting.
            var start = new ProcessStartInfo("dotnet", [Path.Combine(AppContext.BaseDirectory, "ExcelToXmlConverter.dll")])
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            // Stderr drains asynchronously while stdout is read to the end, so a full pipe cannot
            // block the child; the exit wait is limited to 60 seconds.
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            error.Wait();

            // The error printed for the broken workbook and the zip produced for the good one
            // together show that Main goes on after a failure; the output is passed as the failure
            // message.
            Assert.Contains("Ошибка:", output);
            Assert.True(File.Exists(Path.Combine(OutputFolder, NameF + ".zip")), output);
        }
    }
}
