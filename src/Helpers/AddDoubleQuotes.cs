using System.Text;



namespace DrateZa.Helpers
{
    static class AddDoubleQuotes
    {
        // add double quotes around a string, and double up existing double quotes
        public static string Add(this string value)
        {
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }
        /// <summary>
        /// A value is quoted only if it contains a double quote. Otherwise it is returned
        /// unchanged.
        /// </summary>
        private static string stringToCSVCell(string str)
        {
            if (str.Contains(@"""")) // test if any character need to be escaped
            {
                StringBuilder sb = new StringBuilder();
                sb.Append('"');
                foreach (char nextChar in str)
                {
                    sb.Append(nextChar);
                    if (nextChar == '"')
                        sb.Append('"');
                }
                sb.Append('"');
                return sb.ToString();
            }
            return str;
        }
    }
}
