/*
 * Replaces a chart's data in place: UpdateChart takes the first series of the chart-type element
 * as a template, removes every series, inserts one deep copy per data row with caches built by
 * literal, and saves the part's cached XML.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using OpenXmlPowerTools;

namespace DrateZa.Helpers
{
    public static class ChartUpdater
    {
        private static readonly XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";

        /// <summary>
        /// Replaces the series of the part's chart (pie, bar or any other kind) with one series
        /// per row of chartData.Values, named by SeriesNames and over CategoryNames. Each new
        /// series keeps the formatting of the chart's first series; the data is written as
        /// literals, so no embedded workbook is needed.
        /// </summary>
        public static void UpdateChart(ChartPart chartPart, ChartData chartData)
        {
            XDocument chartXml = chartPart.GetXDocument();
            // First takes the first plot-area child that holds a series, such as a pie or bar
            // element, and throws when there is none, so oldSeries below is never empty.
            XElement chart = chartXml.Root.Element(c + "chart").Element(c + "plotArea").Elements().First(e => e.Element(c + "ser") != null);
            List<XElement> oldSeries = chart.Elements(c + "ser").ToList();
            XElement prototype = oldSeries[0];
            // New series go right after the sibling that preceded the first old one, which keeps
            // the schema's element order; the first series must have such a sibling.
            XElement previous = prototype.ElementsBeforeSelf().Last();
            oldSeries.ForEach(s => s.Remove());

            // Counting down while each copy is inserted directly after previous leaves them
            // ascending: for three rows, 2 goes in, then 1 before it, then 0 before that.
            for (int i = chartData.Values.Length - 1; i >= 0; i--)
            {
                XElement series = new XElement(prototype);
                series.Element(c + "idx").SetAttributeValue("val", i);
                series.Element(c + "order").SetAttributeValue("val", i);
                // The copied tx, cat and val refer to the old data, so they are rebuilt, and the
                // new name goes right after order.
                series.Elements().Where(e => e.Name == c + "tx" || e.Name == c + "cat" || e.Name == c + "val").Remove();
                string seriesName = i < chartData.SeriesNames.Length ? chartData.SeriesNames[i] : string.Empty;
                series.Element(c + "order").AddAfterSelf(new XElement(c + "tx", new XElement(c + "v", seriesName)));
                XElement data = new XElement(c + "cat", literal(c + "strLit", chartData.CategoryNames.ToList()));
                // Invariant culture writes 2.5 with a dot, whatever the machine's locale.
                XElement values = new XElement(c + "val", literal(c + "numLit", chartData.Values[i].Select(v => v.ToString(CultureInfo.InvariantCulture)).ToList()));
                // Categories and values must precede shape, smooth or extLst when the copy has
                // one; otherwise they are appended.
                XElement after = series.Elements().FirstOrDefault(e => e.Name == c + "shape" || e.Name == c + "smooth" || e.Name == c + "extLst");
                if (after != null)
                {
                    after.AddBeforeSelf(data, values);
                }
                else
                {
                    series.Add(data, values);
                }
                previous.AddAfterSelf(series);
            }
            chartPart.PutXDocument();
        }

        private static XElement literal(XName name, List<string> points)
        {
            XElement result = new XElement(name);
            if (name == c + "numLit")
            {
                result.Add(new XElement(c + "formatCode", "General"));
            }
            result.Add(new XElement(c + "ptCount", new XAttribute("val", points.Count)));
            for (int i = 0; i < points.Count; i++)
            {
                result.Add(new XElement(c + "pt", new XAttribute("idx", i), new XElement(c + "v", points[i])));
            }
            return result;
        }
    }
}
