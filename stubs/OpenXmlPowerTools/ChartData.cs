// Stand-in for the parts of OpenXmlPowerTools that the Word report uses (the package is not
// served by the registry): the chart and relationship XNames that find a chart's part, and the
// data that Helpers.ChartUpdater writes into it.
using System.Xml.Linq;

namespace OpenXmlPowerTools
{
    public static class C
    {
        private static readonly XNamespace c = "http://schemas.openxmlformats.org/drawingml/2006/chart";
        public static readonly XName chart = c + "chart";
    }

    public static class R
    {
        private static readonly XNamespace r = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
        public static readonly XName id = r + "id";
    }

    public enum ChartDataType
    {
        Number,
        String
    }

    public class ChartData
    {
        public string[] SeriesNames;
        public ChartDataType CategoryDataType;
        public string[] CategoryNames;
        public double[][] Values;
    }
}
