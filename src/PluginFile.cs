using DrateZa.Helpers;

namespace DrateZa
{
    /// <summary>
    /// A plugin's C# source and the header fields that PluginParser reads from it.
    /// </summary>
    public class PluginFile
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public string Version { get; set; }
        public string Path { get; set; }
        public string Code { get; set; }
        public string Author { get; set; }
        public ReturnType ReturnType { get; set; }
    }
}
