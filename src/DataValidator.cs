/*
 * Checks a list of worksheet records before any XML is written, and stops at the first problem it
 * finds. ValidateRecordFields checks each field of each record for presence, length and allowed
 * characters. ValidateConsistency checks that every record repeats the header's code, tax numbers,
 * year, month and package number. Both walk the records in list order and call WriteError to print
 * one red message naming the 1-based position and full name. They then return false at once, so a
 * rejected file reports only its first error.
 */
namespace ExcelToXmlConverter
{
    using ExcelToXmlConverter.Models;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    public static class DataValidator
    {
        /// <summary>
        /// Header values are trimmed once, and each record value is trimmed the same way. The
        /// comparison is ordinal and case-sensitive, so "123456 " in a record matches "123456" in
        /// the header.
        /// </summary>
        public static bool ValidateConsistency(Header header, List<Record> records)
        {
            // EXCEL 1zapis'
            string codem = header.CODEM?.Trim();
            string inn = header.INN?.Trim();
            string kpp = header.KPP?.Trim();
            string year = header.YEAR?.Trim();
            string month = header.MONTH?.Trim();
            string pack = header.N_PACK?.Trim();

            // The header values come from worksheet row 2, which the messages call record #1.
            // Position i+1 equals the record's ZAP number, not its worksheet row.
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                int row = i + 1;
                // Trim removes the trailing space left when PATRONYMIC is empty; the name is only
                // used in messages.
                string fio = $"{r.SURNAME} {r.NAME} {r.PATRONYMIC}".Trim();

                // Fields are compared in a fixed order and the first mismatch ends the whole
                // check, so a record that differs in both INN and KPP reports only INN.
                if (r.CODEM?.Trim() != codem)
                {
                    WriteError(row, fio, "Код МО", $"не совпадает. Запись #{row} \"{r.CODEM?.Trim()}\" с запиcью #1 \"{codem}\"");
                    return false;
                }
                if (r.INN?.Trim() != inn)
                {
                    WriteError(row, fio, "ИНН", $"не совпадает. Запись #{row} \"{r.INN?.Trim()}\" с запиcью #1 \"{inn}\"");
                    return false;
                }
                if (r.KPP?.Trim() != kpp)
                {
                    WriteError(row, fio, "КПП", $"не совпадает. Запись #{row} \"{r.KPP?.Trim()}\" с запиcью #1 \"{kpp}\"");
                    return false;
                }
                if (r.YEAR?.Trim() != year)
                {
                    WriteError(row, fio, "Отчётный год", $"не совпадает. Запись #{row} \"{r.YEAR?.Trim()}\" с запиcью #1 \"{year}\"");
                    return false;
                }
                if (r.MONTH?.Trim() != month)
                {
                    WriteError(row, fio, "Отчётный месяц", $"не совпадает. Запись #{row} \"{r.MONTH?.Trim()}\" с запиcью #1 \"{month}\"");
                    return false;
                }
                if (r.N_PACK?.Trim() != pack)
                {
                    WriteError(row, fio, "Номер пакета за отч.месяц", $"не совпадает. Запись #{row} \"{r.N_PACK?.Trim()}\" с запиcью #1 \"{pack}\"");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks the six code fields, the three name parts, birth date, SNILS, ENP and passport,
        /// in that order. The error text comes from the first failing condition: empty, then wrong
        /// length, then wrong characters. So "12a45" is reported as a length error and "12a456" as
        /// a non-digit error.
        /// </summary>
        public static bool ValidateRecordFields(List<Record> records)
        {
            for (int i = 0; i < records.Count; i++)
            {
                var r = records[i];
                int row = i + 1;
                string fio = $"{r.SURNAME} {r.NAME} {r.PATRONYMIC}".Trim();

                // KODEM
                string codem = r.CODEM?.Trim();
                // char.IsDigit accepts any Unicode decimal digit, not only ASCII 0-9.
                if (string.IsNullOrWhiteSpace(codem) || codem.Length != 6 || !codem.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(codem) ? "поле пустое"
                               : codem.Length != 6 ? $"\"{codem}\" — должно быть 6 цифр"
                               : $"\"{codem}\" — должны быть только цифры";
                    WriteError(row, fio, "Код МО", err);
                    return false;
                }

                // INN
                string inn = r.INN?.Trim();
                if (string.IsNullOrWhiteSpace(inn) || inn.Length != 10 || !inn.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(inn) ? "поле пустое"
                               : inn.Length != 10 ? $"\"{inn}\" — должно быть 10 цифр"
                               : $"\"{inn}\" — должны быть только цифры";
                    WriteError(row, fio, "ИНН", err);
                    return false;
                }

                // KPP
                string kpp = r.KPP?.Trim();
                if (string.IsNullOrWhiteSpace(kpp) || kpp.Length != 9 || !kpp.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(kpp) ? "поле пустое"
                               : kpp.Length != 9 ? $"\"{kpp}\" — должно быть 9 цифр"
                               : $"\"{kpp}\" — должны быть только цифры";
                    WriteError(row, fio, "КПП", err);
                    return false;
                }

                // GOD
                string year = r.YEAR?.Trim();
                // Only the shape is checked, so any four digits pass.
                if (string.IsNullOrWhiteSpace(year) || year.Length != 4 || !year.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(year) ? "поле пустое"
                               : year.Length != 4 ? $"\"{year}\" — должно быть 4 цифр"
                               : $"\"{year}\" — должны быть только цифры";
                    WriteError(row, fio, "Отчётный год", err);
                    return false;
                }

                // MONTH
                string month = r.MONTH?.Trim();
                // MONTH must be exactly two digits, so "3" fails and must be written "03"; any two
                // digits pass, including "00" or "13".
                if (string.IsNullOrWhiteSpace(month) || month.Length != 2 || !month.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(month) ? "поле пустое"
                               : month.Length != 2 ? $"\"{month}\" — должно быть 2 цифр"
                               : $"\"{month}\" — должны быть только цифры";
                    WriteError(row, fio, "Отчётный месяц", err);
                    return false;
                }

                // N_PACK
                string pack = r.N_PACK?.Trim();
                // N_PACK may be one to three digits, for example "7" or "007"; ReadHeaderData pads
                // it to three digits for the file name.
                if (string.IsNullOrWhiteSpace(pack) || pack.Length > 3 || !pack.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(pack) ? "поле пустое"
                               : pack.Length > 3 ? $"\"{pack}\" — не должно превышать более 3 цифр"
                               : $"\"{pack}\" — должны быть только цифры";
                    WriteError(row, fio, "Номер пакета за отчётный месяц", err);
                    return false;
                }

                // FAM
                string surname = r.SURNAME?.Trim();
                // Allowed characters are the Cyrillic ranges А-Я and а-я, plus Ё and ё (which lie
                // outside those ranges), plus hyphen and inner space. The 40-character limit
                // applies after trimming.
                if (string.IsNullOrWhiteSpace(surname) || surname.Length > 40 ||
                    !surname.All(c => (c >= 'А' && c <= 'Я') || (c >= 'а' && c <= 'я') || c == 'Ё' || c == 'ё' || c == '-' || c == ' '))
                {
                    WriteError(row, fio, "Фамилия",
                        string.IsNullOrWhiteSpace(surname) ? "поле пустое"
                        : surname.Length > 40 ? "фамилия превышает 40 символов"
                        : $"\"{surname}\" — только русские буквы");
                    return false;
                }

                // IM
                string name = r.NAME?.Trim();
                // Same character and length rule as the surname.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 40 ||
                    !name.All(c => (c >= 'А' && c <= 'Я') || (c >= 'а' && c <= 'я') || c == 'Ё' || c == 'ё' || c == '-' || c == ' '))
                {
                    WriteError(row, fio, "Имя",
                        string.IsNullOrWhiteSpace(name) ? "поле пустое"
                        : name.Length > 40 ? "имя превышает 40 символов"
                        : $"\"{name}\" — только русские буквы");
                    return false;
                }

                // OT
                string patr = r.PATRONYMIC?.Trim();
                // A patronymic is required here, so an empty one rejects the whole file.
                if (string.IsNullOrWhiteSpace(patr) || patr.Length > 40 ||
                    !patr.All(c => (c >= 'А' && c <= 'Я') || (c >= 'а' && c <= 'я') || c == 'Ё' || c == 'ё' || c == '-' || c == ' '))
                {
                    WriteError(row, fio, "Отчество",
                        string.IsNullOrWhiteSpace(patr) ? "поле пустое"
                        : patr.Length > 40 ? "отчество превышает 40 символов"
                        : $"\"{patr}\" — только русские буквы");
                    return false;
                }

                // DR
                string bday = r.BIRTHDAY?.Trim();
                // Only the text before the first space is parsed, so a value followed by a time
                // part still validates.
                var bdayDate = bday?.Split(' ')[0].Trim();
                // The exact dd.MM.yyyy pattern needs two-digit day and month and a real calendar
                // day, so a single-digit day or an impossible day such as the 31st of February
                // fails.
                if (string.IsNullOrWhiteSpace(bdayDate) ||
                    !DateTime.TryParseExact(bdayDate, "dd.MM.yyyy",
                        System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.None, out var parsedDate))
                {
                    WriteError(row, fio, "Дата рождения",
                        string.IsNullOrWhiteSpace(bdayDate) ? "пустое" : $"\"{bday}\" → формат: ДД.ММ.ГГГГ");
                    return false;
                }
                // Compared with today's local date, so a birth date of today passes.
                if (parsedDate > DateTime.Today)
                {
                    WriteError(row, fio, "Дата рождения", $"\"{bdayDate}\" — дата не может быть в будущем");
                    return false;
                }
                if (parsedDate.Year < 1900)
                {
                    WriteError(row, fio, "Дата рождения", $"\"{bdayDate}\" — год рождения не может быть ранее 1900");
                    return false;
                }

                //  SNILS
                string snils = r.SS?.Trim();
                // The pattern needs three groups of three digits joined by hyphens, then one space
                // and two digits, with nothing before or after.
                if (string.IsNullOrWhiteSpace(snils) || !Regex.IsMatch(snils, @"^\d{3}-\d{3}-\d{3} \d{2}$"))
                {
                    WriteError(row, fio, "СНИЛС",
                        string.IsNullOrWhiteSpace(snils) ? "поле пустое" : $"\"{snils}\" → Требуются только цифры и формат: 123-456-789 12");
                    return false;
                }

                // ENP
                string enp = r.ENP?.Trim();
                // ENP comes from the same worksheet column as NUM_P, so this check also governs
                // the policy number written to XML.
                if (string.IsNullOrWhiteSpace(enp) || enp.Length != 16 || !enp.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(enp) ? "поле пустое"
                               : enp.Length != 16 ? $"\"{enp}\" — должно быть 16 цифр"
                               : $"\"{enp}\" — должны быть только цифры";
                    WriteError(row, fio, "ЕНП", err);
                    return false;
                }

                // Passport
                string passport = r.PASSPORT?.Trim();
                // Exactly ten digits; ReadPersonData has already split this value into DOCSER and
                // DOCNUM.
                if (string.IsNullOrWhiteSpace(passport) || passport.Length != 10 || !passport.All(char.IsDigit))
                {
                    string err = string.IsNullOrWhiteSpace(passport) ? "поле пустое"
                               : passport.Length != 10 ? $"\"{passport}\" — должно быть 10 цифр"
                               : $"\"{passport}\" — должны быть только цифры";
                    WriteError(row, fio, "Паспорт", err);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Switches the console to red for the two message lines and resets it afterwards, so later
        /// output uses the default colour.
        /// </summary>
        private static void WriteError(int rowNum, string fio, string field, string message)
        {
            Console.ForegroundColor = ConsoleColor.Red;
            Console.WriteLine($"\nВНИМАНИЕ!!! ОШИБКА! в записи #{rowNum} (ФИО: {fio}):");
            Console.WriteLine($"   {field} — {message}");
            Console.ResetColor();
        }
        /// <summary>
        /// Returns the trimmed text before the first space, or the whole trimmed string if it has
        /// no space; null or blank input comes back unchanged.
        /// </summary>
        private static string NormalizeDate(string dateStr)
        {
            if (string.IsNullOrWhiteSpace(dateStr)) return dateStr;
            var trimmed = dateStr.Trim();
            var spaceIdx = trimmed.IndexOf(' ');
            return spaceIdx > 0 ? trimmed.Substring(0, spaceIdx) : trimmed;
        }
    }
}
