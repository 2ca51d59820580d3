namespace DrateZa.Parsers
{
    /// <summary>
    /// Reads a Greenbone managed-service report, which has the OpenVAS report format; only the
    /// source tool named on the findings differs.
    /// </summary>
    public class GreenboneMspParser : OpenVasParser
    {
        protected override string SourceTool
        {
            get { return "Greenbone MSP"; }
        }
    }
}
