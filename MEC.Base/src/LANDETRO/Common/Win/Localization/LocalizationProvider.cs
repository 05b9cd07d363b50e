using System;
using System.Globalization;
using System.IO;

namespace LANDETRO.Common.Win.Localization
{
    /// <summary>
    /// Names of the notification templates in the user interface language.
    /// </summary>
    public static class LocalizationProvider
    {
        public const string DefaultLanguage = "en";

        /// <summary>
        /// The folder holding the notification templates, one folder each: Data/Templates.
        /// </summary>
        public static string TemplatesFolder
        {
            get { return MEC.Configuration.Base.TemplateObj.TemplatesFolder; }
        }

        /// <summary>
        /// The prefix of a template set in the current UI language, "&lt;set&gt;.&lt;language&gt;.",
        /// to which a template name is appended; English when the set has no template in that
        /// language.
        /// </summary>
        public static string GetLocalizedTemplateName(string templateSet)
        {
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            string prefix = templateSet + "." + language + ".";
            if (language != DefaultLanguage &&
                (!Directory.Exists(TemplatesFolder) || Directory.GetDirectories(TemplatesFolder, prefix + "*").Length == 0))
                prefix = templateSet + "." + DefaultLanguage + ".";
            return prefix;
        }
    }
}
