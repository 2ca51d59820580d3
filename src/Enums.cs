/*
 * Shared enumerations for compliance results, dialog buttons and responses, severity levels and
 * the supported scan tools.
 */
namespace DrateZa
{
    public enum ComplianceCheckResultValue
    {
        FAILED,
        PASSED
    }

    public enum DialogButton
    {
        OK,
        OKCancel,
        YesNo,
        YesNoCancel
    }

    public enum DialogResponse
    {
        Cancel,
        No,
        None,
        OK,
        Yes
    }

    /// <summary>
    /// The members run from least to most severe, so their values 0 to 4 compare in that order.
    /// </summary>
    public enum SeverityLevel
    {
        Informational,
        Low,
        Medium,
        High,
        Critical,
    }

    /* Mapping type to integer */
    public enum Tools { Nessus=0, 
                        Nmap=1,
                        Burp=2,
                        OpenVAS=3};

}
