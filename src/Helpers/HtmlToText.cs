using System.Net;
using System.Text.RegularExpressions;

namespace DrateZa.Helpers
{
    public static class HtmlToText
    {
        /// <summary>
        /// Turns an HTML fragment into plain text: line and paragraph breaks and list items become
        /// new lines, other tags are dropped, entities are decoded and runs of blanks shrink to one.
        /// </summary>
        public static string ConvertHtml(string html)
        {
            if (string.IsNullOrEmpty(html))
            {
                return html;
            }
            string text = Regex.Replace(html, @"<\s*(br|/p|/div|/li|/tr|/h[1-6])\s*/?>", "\n", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<\s*li[^>]*>", "- ", RegexOptions.IgnoreCase);
            text = Regex.Replace(text, @"<[^>]*>", string.Empty);
            text = WebUtility.HtmlDecode(text);
            text = Regex.Replace(text, @"[ \t]+", " ");
            text = Regex.Replace(text, @" ?\n ?", "\n");
            return text.Trim();
        }
    }
}
