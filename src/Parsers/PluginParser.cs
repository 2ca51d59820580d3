using System;
using System.IO;
using System.Linq;
using DrateZa.Helpers;


namespace DrateZa.Parsers
{

    /// <summary>
    /// Reads header lines of the form "Label: value" from plugin script text into a PluginFile.
    /// </summary>
    public static class PluginParser
    {
        /// <summary>
        /// Returns null when the file cannot be read or parsing throws. Errors are logged here and
        /// not passed back to the caller.
        /// </summary>
        public static PluginFile ReadPluginFromFile(string filePath)
        {
            try
            {
                Log.log.Info("Reading plugin information from " + filePath);
                // Read the entire contents of the text file
                string pluginText = File.ReadAllText(filePath);
                string errorMessage = string.Empty;
                // A failed parse is signalled both by a null result and by a non-empty
                // errorMessage.
                var pluginData = ReadPluginFromText(pluginText, filePath, out errorMessage);
                if (errorMessage != string.Empty)
                {
                    Log.log.Error(errorMessage);
                }
                return pluginData;
            }
            catch (Exception ex)
            {

                Log.log.Error(ex.ToString());
                return null;
            }

        }

        /// <summary>
        /// On success errorMessage stays empty. On any exception it holds the exception text and
        /// the result is null.
        /// </summary>
        public static PluginFile ReadPluginFromText(string pluginText, string filePath, out string errorMessage)
        {
            errorMessage = string.Empty;
            try
            {
                // Create a new PluginFile instance
                PluginFile pluginInfo = new();
                // Parse the plugin information from the text and populate the class properties
                if (filePath == string.Empty)
                {
                    pluginInfo.Name = string.Empty;
                }
                else 
                {
                    pluginInfo.Name = System.IO.Path.GetFileNameWithoutExtension(filePath);
                }
                
                // These placeholders remain whenever the matching header line is not found.
                pluginInfo.Id = "Missing ID";
                pluginInfo.Description = "Description missing";
                pluginInfo.Version = "Version missing";
                pluginInfo.Path = filePath;
                pluginInfo.Code = "Code is missing";
                pluginInfo.Author = "Author missing";
                pluginInfo.ReturnType = ReturnType.Void;
                // This replaces the placeholder set above with the full script text.
                pluginInfo.Code = pluginText;
                // Split the text into lines
                string[] lines = pluginText.Split(new string[] { "\r\n", "\n" },
                   StringSplitOptions.None
                   );
                // Search for the specific word in the file
                string searchWord = "Name:";
                // The first line that contains the label anywhere in it is used, even inside the
                // code body; its value is the text after the label.
                string? result = lines.FirstOrDefault(line => line.Contains(searchWord));
                if (result != null)
                {
                    // Assign the value to the Name property
                    pluginInfo.Name = result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim();

                }
                searchWord = "ID:";
                result = lines.FirstOrDefault(line => line.Contains(searchWord));
                if (result != null)
                {
                    // Assign the value to the Id property
                    pluginInfo.Id = result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim();

                }
                searchWord = "Description:";
                result = lines.FirstOrDefault(line => line.Contains(searchWord));
                if (result != null)
                {
                    // Assign the value to the Description property
                    pluginInfo.Description = result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim();

                }
                searchWord = "Author:";
                result = lines.FirstOrDefault(line => line.Contains(searchWord));
                if (result != null)
                {
                    // Assign the value to the Author property
                    pluginInfo.Author = result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim();

                }
                searchWord = "Version:";
                result = lines.FirstOrDefault(line => line.Contains(searchWord));
                if (result != null)
                {
                    // Assign the value to the Version property
                    pluginInfo.Version = result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim();

                }
                searchWord = "Return type:";
                result = lines.FirstOrDefault(line => line.Contains(searchWord));
                // Enum.Parse is case-sensitive and throws on an unknown name. That sends the whole
                // parse into the catch, so the result is null.
                if (result != null)
                {
                    // Assign the value to the ReturnType property
                    pluginInfo.ReturnType = (ReturnType)Enum.Parse(typeof(ReturnType), result.Substring(result.IndexOf(searchWord) + searchWord.Length).Trim());

                }

                // Return the PluginFile instance
                return pluginInfo;
            }
            catch (Exception ex)
            {

                Log.log.Error(ex.ToString());
                errorMessage = ex.ToString();
                return null;
            }
        }
    }
}
