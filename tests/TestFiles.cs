using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using DrateZa;
using DrateZa.Cons;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JalvaTor.Tests
{
    /// <summary>
    /// Writes small scan files into a temporary folder and reads them the way the console does.
    /// </summary>
    public static class TestFiles
    {
        public static string Folder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "JalvaTorTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string Write(string name, string content)
        {
            string path = Path.Combine(Folder(), name);
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// A Nessus v2 file with one host per address; host n gets a finding of Nessus severity
        /// n % 5 on port 1000 + n, with a CVSS3 score in that severity's band.
        /// </summary>
        public static string Nessus(params string[] addresses)
        {
            decimal[] scores = { 0m, 3.1m, 5.3m, 7.5m, 9.8m };
            string hosts = string.Concat(addresses.Select((ip, n) =>
                "<ReportHost name=\"host" + n + "\"><HostProperties><tag name=\"host-ip\">" + ip + "</tag><tag name=\"HOST_START\">start</tag><tag name=\"HOST_END\">end</tag></HostProperties>" +
                "<ReportItem port=\"" + (1000 + n) + "\" svc_name=\"svc\" protocol=\"tcp\" severity=\"" + (n % 5) + "\" pluginID=\"" + (500 + n) + "\" pluginName=\"Finding " + n + "\" pluginFamily=\"General\">" +
                "<description>Description " + n + "</description><solution>Solution " + n + "</solution><cvss3_base_score>" + scores[n % 5].ToString(System.Globalization.CultureInfo.InvariantCulture) + "</cvss3_base_score><cvss_base_score>4.3</cvss_base_score></ReportItem></ReportHost>"));
            return Write("scan.nessus", "<?xml version=\"1.0\" ?>\n<NessusClientData_v2>\n<Report name=\"r\">" + hosts + "</Report></NessusClientData_v2>");
        }

        /// <summary>
        /// Reads the files through the console handler, after the licence check that the console
        /// runs first.
        /// </summary>
        public static ConsoleHandler ReadWithConsole(List<Tuple<string, Tools>> files, string ipFilter = "")
        {
            ConsoleHandler consoleHandler = new ConsoleHandler();
            bool validLicense = consoleHandler.ConsoleCheckLicense(out string licenseMessage);
            consoleHandler.ConsoleReadReport(files, validLicense, ipFilter);
            return consoleHandler;
        }

        /// <summary>
        /// Runs the call under a culture whose decimal mark is a comma.
        /// </summary>
        public static T UnderCommaLocale<T>(Func<T> call)
        {
            System.Globalization.CultureInfo culture = System.Globalization.CultureInfo.CurrentCulture;
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            try
            {
                return call();
            }
            finally
            {
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// Rows of the console's SQLite export: one list of the named columns per row, by id.
        /// </summary>
        public static List<object[]> ExportedRows(ConsoleHandler consoleHandler, string columns)
        {
            string target = Path.Combine(Folder(), "out.sqlite");
            consoleHandler.ConsoleExportToSqlite(target);
            List<object[]> rows = new List<object[]>();
            using (SQLiteConnection connection = new SQLiteConnection("Data Source=" + target + ";Version=3"))
            {
                connection.Open();
                using (SQLiteCommand command = new SQLiteCommand("SELECT " + columns + " FROM queryTable ORDER BY id", connection))
                using (SQLiteDataReader reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        object[] values = new object[reader.FieldCount];
                        reader.GetValues(values);
                        rows.Add(values);
                    }
                }
            }
            return rows;
        }
    }
}
