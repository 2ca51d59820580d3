namespace DrateZa
{
    /// <summary>
    /// A Word report template and what its templateinfo content controls say of it. Without a
    /// control for it, the template leaves the new line after table rows to the user's setting.
    /// </summary>
    public class TemplateFile
    {
        public string FilePath { get; set; }
        public string FileName { get; set; } = string.Empty;
        public string Description { get; set; }
        public string ImageUri { get; set; }
        public string Version { get; set; }
        public string VersionNews { get; set; }
        public string Author { get; set; }
        public bool IsFeatured { get; set; }
        public bool AddNewLineAfterTableRowsContentType { get; set; } = true;
    }
}
