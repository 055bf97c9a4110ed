/*
 * Checks DataValidator.ValidateRecordFields one field at a time. Check fills a record that the
 * tests treat as valid, lets each test change one field, validates that record alone and returns
 * both the verdict and the console text. The text is needed because the reason for a failure
 * appears only in the printed messages.
 */
using Record = ExcelToXmlConverter.Models.Record;
using Xunit;

namespace ExcelToXmlConverter.Tests
{
    public class DataValidatorTests
    {
        static (bool Valid, string Output) Check(Action<Record> change)
        {
            var record = new Record
            {
                CODEM = "340001", INN = "3444000000", KPP = "344401001", YEAR = "2024", MONTH = "03", N_PACK = "7",
                SURNAME = "Иванов", NAME = "Иван", PATRONYMIC = "Петрович", BIRTHDAY = "15.04.1985",
                SS = "123-456-789 12", ENP = "3400000000000001", PASSPORT = "1234567890",
            };
            change(record);
            bool valid = false;
            // Capture takes an Action with no result, so the verdict leaves through the captured
            // local; the collection expression passes a one-record list.
            string output = TestConsole.Capture(() => valid = DataValidator.ValidateRecordFields([record]));
            return (valid, output);
        }

        [Fact]
        public void EmptyIsReportedBeforeLengthAndLengthBeforeCharacters()
        {
            // A lone space counts as empty; "12a45" has five characters, so the length error wins
            // over its letter; "12a456" has the right length, so only the letter is reported.
            Assert.Contains("поле пустое", Check(r => r.CODEM = " ").Output);
            Assert.Contains("должно быть 6 цифр", Check(r => r.CODEM = "12a45").Output);
            Assert.Contains("должны быть только цифры", Check(r => r.CODEM = "12a456").Output);
        }

        [Fact]
        public void BirthDateMustBeARealDayFrom1900ToToday()
        {
            // Today is the last accepted day and tomorrow fails; 31.12.1899 is one day before the
            // lower bound; 31.02.2000 is not a real date and is reported as a format error.
            Assert.True(Check(r => r.BIRTHDAY = DateTime.Today.ToString("dd.MM.yyyy")).Valid);
            Assert.Contains("в будущем", Check(r => r.BIRTHDAY = DateTime.Today.AddDays(1).ToString("dd.MM.yyyy")).Output);
            Assert.Contains("ранее 1900", Check(r => r.BIRTHDAY = "31.12.1899").Output);
            Assert.Contains("формат", Check(r => r.BIRTHDAY = "31.02.2000").Output);
        }

        [Fact]
        public void PackageNumberHasOneToThreeDigits()
        {
            // Leading zeros count as digits: "007" has three and passes, "0007" has four and
            // fails.
            Assert.True(Check(r => r.N_PACK = "007").Valid);
            Assert.False(Check(r => r.N_PACK = "0007").Valid);
        }

        [Fact]
        public void MonthHasExactlyTwoDigits()
        {
            // Neither padding nor trimming happens here: "3" is one digit short and "123" is one
            // digit over.
            Assert.False(Check(r => r.MONTH = "3").Valid);
            Assert.False(Check(r => r.MONTH = "123").Valid);
        }
    }
}
