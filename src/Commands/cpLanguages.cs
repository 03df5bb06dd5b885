/*
 * A command that does nothing when clicked and only supplies its header and icon from a language.
 * The header is the English name of the language in the arc_lang_cp command parameter. The icon
 * comes from the language stored in the session under arc_lang_cp, which defaults to the current
 * content language.
 */
using System;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Shell.Framework;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using Sitecore.Globalization;
using System.Globalization;

namespace Sitecore.ChangesTracker.Commands
{
    public class cpLanguages : Command
    {
        public override void Execute(CommandContext context)
        {
        }

        public override string GetClick(CommandContext context, string click)
        {
            // No click message is returned, so selecting the entry raises nothing.
            return string.Empty;
        }

        public override string GetHeader(CommandContext context, string header)
        {
            Assert.ArgumentNotNull(context, "context");
            Assert.ArgumentNotNull(header, "header");

            string language = context.Parameters["arc_lang_cp"];

            if (!string.IsNullOrEmpty(language))
          {
              Language lang;
            lang = Language.Parse(language);
            CultureInfo culture = lang.CultureInfo;
            // A neutral culture is swapped for a specific one before its English name is read.
            if (culture.IsNeutralCulture)
            {
                culture = Language.CreateSpecificCulture(culture.Name);
            }
            string text = culture.EnglishName;

            // The text is cut only when "(" is not at the start: "English (United States)" becomes
            // "English".
            if (text.IndexOf("(")>0)
            {
                text = StringUtil.Left(text, text.IndexOf("(")).Trim();
            }
            if (!string.IsNullOrEmpty(text))
            {
                return text;
            }
          }
            return base.GetIcon(context, header);
        }

        public override string GetIcon(CommandContext context, string icon)
        {
            Assert.ArgumentNotNull(context, "context");
            // The icon must be non-empty, while the header only has to be non-null.
            Assert.ArgumentNotNullOrEmpty(icon, "icon");

            // The content language name is used when the session holds no value.
            string language = WebUtil.GetSessionString("arc_lang_cp", Context.ContentLanguage.Name);

            if (!string.IsNullOrEmpty(language))
            {
                string sessionIcon = Sitecore.Globalization.LanguageService.GetIcon(Sitecore.Globalization.Language.Parse(language), Context.ContentDatabase);
                // An empty result from the language service falls back to the base icon.
                if (!string.IsNullOrEmpty(sessionIcon))
                {
                    return sessionIcon;
                }
            }

            return base.GetIcon(context, icon);
        }
   }
}
