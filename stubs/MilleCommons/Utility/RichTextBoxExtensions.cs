// Stand-in for the maker's MilleCommons rich-text helpers.
using System;
using System.Text;

namespace Eu.Teltaza.MilleCommons.Utility
{
    public static class RichTextBoxExtensions
    {
        /// <summary>The UTF-8 text that the Base64 string encodes.</summary>
        public static string DecodeFrom64(this string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }
    }
}
