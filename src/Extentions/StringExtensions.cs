using Microsoft.AspNetCore.Html;

namespace MelveVo.Plugin.Payments.PaytrailPayment.Extentions
{
    /// <summary>
    /// Represents extensions for the String type
    /// </summary>
    public static class StringExtensions
    {
        /// <summary>
        /// Converts string to HTML string, replaces new lines with <br />
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>HTML string</returns>
        public static IHtmlContent ConvertToHtmlString(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new HtmlString(string.Empty);

            text = text.Replace("\r\n", "<br />");

            return new HtmlString(text);
        }

        /// <summary>
        /// Fix illegal Javascript characters by adding \\ before [']
        /// </summary>
        /// <param name="text">Text</param>
        /// <returns>Encoded string</returns>
        public static string FixIllegalJavaScriptChars(this string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return text;

            //escape quotes
            text = text.Replace("\'", "\\\'");

            return text;
        }
    }
}
