/*
 * Menu command whose Execute and GetClick do nothing; it only supplies a header and an icon for
 * the language named in the arc_lang_db parameter. GetHeader turns that language into its
 * culture's English name without any bracketed part, and GetIcon asks LanguageService for the
 * language's icon in the content database. Both fall back to the base command when the parameter
 * is empty or no value comes back.
 */
using System.Globalization;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Shell.Framework.Commands;

namespace Sitecore.ChangesTracker.Commands {

    public class dbLanguages : Command {
        public override void Execute(CommandContext context) {

        }

        /// <summary>
        /// Returning an empty string gives the menu entry no click message.
        /// </summary>
        public override string GetClick(CommandContext context, string click) {
            return string.Empty;
        }

        public override string GetHeader(CommandContext context, string header) {
            Assert.ArgumentNotNull(context, "context");
            Assert.ArgumentNotNull(header, "header");
            
            var languageName = context.Parameters["arc_lang_db"];
            if (!string.IsNullOrEmpty(languageName)) {
                var language = Language.Parse(languageName);
                var culture = language.CultureInfo;
                // A neutral culture is replaced by a specific culture of the same name before its
                // English name is read.
                if (culture.IsNeutralCulture)
                {
                    culture = Language.CreateSpecificCulture(culture.Name);
                }
                var result = culture.EnglishName;
                // Cuts the name at its first "(", so "English (United States)" becomes "English".
                // A "(" at position 0 is left in place.
                if (result.IndexOf("(") > 0) result = StringUtil.Left(result, result.IndexOf("(")).Trim();
                if (!string.IsNullOrEmpty(result)) return result;
            }
            return base.GetIcon(context, header);
        }

        public override string GetIcon(CommandContext context, string icon) {
            Assert.ArgumentNotNull(context, "context");
            // Unlike the header, the incoming icon must also be non-empty.
            Assert.ArgumentNotNullOrEmpty(icon, "icon");

            var languageName = context.Parameters["arc_lang_db"];
            if (!string.IsNullOrEmpty(languageName)) {
                var iconValue = LanguageService.GetIcon(Language.Parse(languageName), Context.ContentDatabase);
                if (!string.IsNullOrEmpty(iconValue)) return iconValue;
            }
            return base.GetIcon(context, icon);
        }

    }
}
