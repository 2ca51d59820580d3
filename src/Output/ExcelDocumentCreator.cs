/*
 * Exports host vulnerability items to a one-sheet xlsx workbook with the Open XML SDK.
 * CreateExcelDocument picks its columns by reflection over HostVulnerabilityItem. It writes a
 * header row of column titles, then one row per item through createRow, which turns each value
 * into a cell addressed by columnLetters and the row number. Columns appear in the order that
 * GetProperties returns the properties.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DrateZa.Properties;

namespace DrateZa.Output
{
    public class ExcelDocumentCreator
    {
        /// <summary>
        /// Writes one row per item under the headers that ExcelResultParser reads back: the
        /// ExportToExcelColumnName* settings, "Report Name" and "Source tool". Returns a message
        /// for the user instead of throwing.
        /// </summary>
        public string CreateExcelDocument<T>(List<HostVulnerabilityItem> hostVulnerabilityItems, string targetFile)
        {
            try
            {
                List<System.Tuple<string, PropertyInfo>> columns = new List<System.Tuple<string, PropertyInfo>>();
                foreach (PropertyInfo property in typeof(HostVulnerabilityItem).GetProperties())
                {
                    // The setting name is the property name with two underscored names rewritten,
                    // so In_the_news looks up ExportToExcelColumnNameInTheNews. A property with no
                    // such setting is left out of the sheet.
                    string settingName = "ExportToExcelColumnName" + property.Name.Replace("In_the_news", "InTheNews").Replace("Merge_history", "MergeHistory");
                    if (property.Name == "ReportName")
                    {
                        columns.Add(System.Tuple.Create("Report Name", property));
                    }
                    else if (property.Name == "Source_tool")
                    {
                        columns.Add(System.Tuple.Create("Source tool", property));
                    }
                    else if (Settings.Default.Properties[settingName] != null)
                    {
                        // The setting's value, not its name, becomes the header text.
                        columns.Add(System.Tuple.Create((string)Settings.Default[settingName], property));
                    }
                }

                using (SpreadsheetDocument document = SpreadsheetDocument.Create(targetFile, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = document.AddWorkbookPart();
                    workbookPart.Workbook = new Workbook();
                    WorksheetPart worksheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    SheetData sheetData = new SheetData();
                    worksheetPart.Worksheet = new Worksheet(sheetData);
                    // The Sheet entry links the workbook to the worksheet part by its relationship
                    // id and names the workbook's only sheet.
                    workbookPart.Workbook.AppendChild(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(worksheetPart), SheetId = 1, Name = "Vulnerabilities" }));

                    // Row 1 holds the titles, which are strings and so become inline-string cells.
                    sheetData.AppendChild(createRow(1, columns.Select(c => (object)c.Item1).ToList()));
                    uint rowIndex = 2;
                    foreach (HostVulnerabilityItem item in hostVulnerabilityItems)
                    {
                        // Each column's property is read from the item. rowIndex++ hands out 2, 3,
                        // 4 and so on, so the first item lands on row 2, just under the headers.
                        sheetData.AppendChild(createRow(rowIndex++, columns.Select(c => c.Item2.GetValue(item)).ToList()));
                    }
                    workbookPart.Workbook.Save();
                }
                return "Data exported successfully to " + targetFile;
            }
            catch (Exception ex)
            {
                // Any failure, from reflection to writing the file, is logged with its full stack
                // trace and handed back as a message instead of being thrown.
                Log.log.Error(ex.ToString());
                return "An error occurred: " + ex.Message;
            }
        }

        /// <summary>
        /// Numbers become number cells and text becomes inline strings; empty values get no cell.
        /// </summary>
        private static Row createRow(uint rowIndex, List<object> values)
        {
            Row row = new Row { RowIndex = rowIndex };
            for (int i = 0; i < values.Count; i++)
            {
                if (values[i] == null)
                {
                    continue;
                }
                // Skipping nulls leaves gaps in a row, so each cell carries an explicit reference.
                // For example, the value at index 3 in row 5 gets D5.
                Cell cell = new Cell { CellReference = columnLetters(i) + rowIndex };
                if (values[i] is string text)
                {
                    cell.DataType = CellValues.InlineString;
                    cell.InlineString = new InlineString(new Text(text));
                }
                else
                {
                    cell.DataType = CellValues.Number;
                    // Any value that is not a string is written as its invariant-culture text in a
                    // number cell, so a decimal 7.5 stays "7.5" even under a locale that uses a
                    // decimal comma.
                    cell.CellValue = new CellValue(Convert.ToString(values[i], CultureInfo.InvariantCulture));
                }
                row.AppendChild(cell);
            }
            return row;
        }

        /// <summary>
        /// 0 gives "A", 25 "Z", 26 "AA".
        /// </summary>
        private static string columnLetters(int index)
        {
            string letters = string.Empty;
            // This is bijective base 26. The loop works on index+1; each letter takes (n-1)%26,
            // and n then becomes (n-1)/26. For index 27, n=28 gives 'B', then n=1 gives 'A', which
            // makes "AB".
            for (index++; index > 0; index = (index - 1) / 26)
            {
                letters = (char)('A' + (index - 1) % 26) + letters;
            }
            return letters;
        }
    }
}
