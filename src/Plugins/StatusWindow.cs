using System.Text;

namespace DrateZa.Plugins
{
    /// <summary>
    /// Where a running plugin writes its messages. PluginHandler hands the text to the window
    /// that ran the plugin once the plugin is done.
    /// </summary>
    public static class StatusWindow
    {
        private static readonly StringBuilder text = new StringBuilder();

        public static void WriteLine(string line)
        {
            lock (text)
            {
                text.AppendLine(line);
            }
            Log.log.Info("Plugin: " + line);
        }

        /// <summary>
        /// Returns what was written since the last call and empties the window.
        /// </summary>
        internal static string TakeText()
        {
            lock (text)
            {
                string result = text.ToString();
                text.Clear();
                return result;
            }
        }
    }
}
