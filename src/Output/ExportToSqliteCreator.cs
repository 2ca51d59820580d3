using System;
using System.Collections.Generic;
using System.IO;
using DrateZa.Database;

namespace DrateZa.Output
{
    public class ExportToSqliteCreator
    {
        /// <summary>
        /// Writes the items as the report database's queryTable into a new SQLite file, so that a
        /// template's SQL can be tried on it. Returns a message for the user instead of throwing.
        /// </summary>
        public string Export(string targetFile, List<HostVulnerabilityItem> hostVulnerabilityItems)
        {
            SqliteDatabaseHandler databaseHandler = new SqliteDatabaseHandler();
            try
            {
                if (File.Exists(targetFile))
                {
                    File.Delete(targetFile);
                }
                databaseHandler.Connect("Data Source=" + targetFile + ";Version=3");
                if (!databaseHandler.CreateTableStructure())
                {
                    return "An error occurred: the table could not be created in " + targetFile;
                }
                databaseHandler.InsertItems(hostVulnerabilityItems);
                return "Data exported successfully to " + targetFile;
            }
            catch (Exception ex)
            {
                Log.log.Error(ex.ToString());
                return "An error occurred: " + ex.Message;
            }
            finally
            {
                databaseHandler.DisposeDatabase();
            }
        }
    }
}
