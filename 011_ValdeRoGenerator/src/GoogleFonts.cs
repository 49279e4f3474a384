using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ValdeRo.Generator
{
    public partial class GoogleFonts
    {
        /// <summary>
        /// The same font faces as GoogleFontsLocal, each loaded from Google Fonts instead of the files
        /// shipped with the pages: "Lato Thin Italic" gives
        /// "@import url('https://fonts.googleapis.com/css?family=Lato:100italic');". The family is the
        /// face name without its trailing weight and style words; weight and style are read from the
        /// local rule.
        /// </summary>
        public static Dictionary<String, String> GoogleFontLookup = GoogleFontsLocal.GoogleFontLookup.ToDictionary(
            face => face.Key,
            face =>
            {
                var family = Regex.Replace(face.Key, @"(\s+(Thin|ExtraLight|Light|Regular|Medium|SemiBold|Bold|ExtraBold|Black|Italic))+$", "");
                var weight = Regex.Match(face.Value, @"font-weight:\s*(\d+)").Groups[1].Value;
                var style = face.Value.Contains("font-style: italic") ? "italic" : "";
                return $"@import url('https://fonts.googleapis.com/css?family={family.Replace(' ', '+')}:{weight}{style}');";
            });
    }
}
