/*
 * Language picker gallery for the compare view, showing either the live item's languages or a
 * stored list of archived-side languages, depending on the view query value. Options are built
 * once, on first load, with click commands that come back through HandleMessage. HandleMessage
 * writes the chosen language and version into session and then has the parent form refresh the
 * archive view and close the gallery. The session keys it writes are the same ones Comparer reads
 * when building its context and rendering.
 */
using System;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Web;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.XmlControls;

namespace Sitecore.ChangesTracker.UI
{
  public class GalleryLanguagesForm : Sitecore.Shell.Applications.ContentManager.Galleries.GalleryForm
  {
    protected Scrollbox Languages;
    protected GalleryMenu Options;

    /// <summary>
    /// Gets the current item.
    /// </summary>
    /// <returns>The current item.</returns>
    private static Item GetCurrentItem()
    {
      // itm_id is written by Comparer.GetCommandContext; an empty language falls back to the
      // context content language, and the version defaults to 0.
      string itemId = WebUtil.GetSessionString("itm_id");

      string currentLanguageName = WebUtil.GetSessionString("arc_lang_db");

      Language currentLanguage = string.IsNullOrEmpty(currentLanguageName) 
        ? Context.ContentLanguage 
        : Language.Parse(currentLanguageName);

      Sitecore.Data.Version currentVersion = Sitecore.Data.Version.Parse(WebUtil.GetSessionString("arc_ver_db", "0"));

      return Context.ContentDatabase.Items[itemId, currentLanguage, currentVersion];
    }

    /// <summary>
    /// Handles a message.
    /// </summary>
    /// <param name="message">The message.</param>
    public override void HandleMessage(Message message)
    {
      Assert.ArgumentNotNull(message, "message");

      // Click events fall through untouched; every other message, including ones passed on to the
      // base form, ends with the refresh and gallery close below.
      if (message.Name != "event:click")
      {
        switch (message.Name)
        {
            case "compare:set_db":
                Web.WebUtil.SetSessionValue("arc_lang_db", message.Arguments["language"]);
                Web.WebUtil.SetSessionValue("arc_ver_db", message.Arguments["version"]);
                break;
            case "compare:set_cp":
                Web.WebUtil.SetSessionValue("arc_lang_cp", message.Arguments["language"]);
                // The archived side's version is cleared rather than set, so Comparer falls back
                // to version 0 for it.
                Web.WebUtil.RemoveSessionValue("arc_ver_cp");
                break;
            default:
                base.Invoke(message, true);
                break;
        }

        SheerResponse.Eval("scForm.getParentForm().invoke(\"archive:refresh\")");
        SheerResponse.Eval("scForm.getParentForm().Content.closeGallery(scForm.browser.getFrameElement().id)");
      }
    }

    /// <summary>Raises the load event.</summary>
    /// <param name="e">The <see cref="T:System.EventArgs"/> instance containing the event data.</param>
    protected override void OnLoad(EventArgs e)
    {
      Assert.ArgumentNotNull(e, "e");
      base.OnLoad(e);
      // Options are built only on the initial request, not on Sheer events such as the option
      // clicks.
      if (!Context.ClientPage.IsEvent)
      {
        string view = WebUtil.GetQueryString("view");
        // With view _db or _cp the command becomes compare:set_db or compare:set_cp, matching the
        // cases handled in HandleMessage.
        string command = "compare:set" + view;
        if (view == "_db")
        {
          Item item = GetCurrentItem();
          if (item != null)
          {
            foreach (Language language in item.Languages)
            {
              ID languageItemId = Sitecore.Data.Managers.LanguageManager.GetLanguageItemId(language, item.Database);

              // Languages without a language item are listed; those with one are skipped when it
              // is missing, unreadable, or hidden while the user does not show hidden items.
              if(!ItemUtil.IsNull(languageItemId))
              {
                Item languageItem = item.Database.GetItem(languageItemId);

                if (languageItem == null || !languageItem.Access.CanRead() || languageItem.Appearance.Hidden && !Shell.UserOptions.View.ShowHiddenItems)
                {
                  continue;
                }
              }

              this.BuildOption(command, language, view);
            }
          }
        }
        if (view == "_cp")
        {
          string languages = Web.WebUtil.GetSessionString("languages");
          if (!string.IsNullOrEmpty(languages))
          {
            // A session value of two names joined by | produces two options, one per name.
            foreach (string language in languages.Split(new char[]
            {
              '|'
            }))
            {
              this.BuildOption(command, Language.Parse(language), view);
            }
          }
          Context.ClientPage.AddControl(Options, new MenuLine());
        }
      }
    }
    /// <summary>
    /// Builds the option.
    /// </summary>
    /// <param name="command">The command.</param><param name="language">The language.</param><param name="postfix">The postfix.</param>
    private void BuildOption(string command, Language language, string postfix)
    {
      XmlControl xmlControl = ControlFactory.GetControl("Gallery.Languages.Option") as XmlControl;
      Assert.IsNotNull(xmlControl, typeof(XmlControl));
      Context.ClientPage.AddControl(Languages, xmlControl);
      xmlControl["Icon"] = LanguageService.GetIcon(language, Context.ContentDatabase);
      global::System.Globalization.CultureInfo cultureInfo = language.CultureInfo;
      xmlControl["Header"] = Language.GetDisplayName(cultureInfo);
      // Every option sends version 0; in the _db view the click becomes compare:set_db with the
      // language's string form as the language argument.
      xmlControl["Click"] = string.Format(command + "(language={0},version=0)", language);
      // Reads arc_lang_db or arc_lang_cp according to the postfix and compares names
      // case-insensitively, so the side's current language is drawn selected.
      if (language.Name.Equals(Web.WebUtil.GetSessionString("arc_lang" + postfix, Context.ContentLanguage.Name), StringComparison.OrdinalIgnoreCase))
      {
        xmlControl["ClassName"] = "scMenuPanelItemSelected";
        return;
      }
      xmlControl["ClassName"] = "scMenuPanelItem";
    }
  }
}
