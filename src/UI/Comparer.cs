/*
 * Code-behind page for comparing an archived item with the live item in the content database. On
 * load it registers itself with the continuation manager under a key kept in view state.
 * GetCommandContext builds the ribbon's command context from the query string and session, looks
 * up the archived item and the matching live item, and stores the live item's ID in session for
 * the language gallery. Before rendering, it passes the selected language and version of both
 * sides to the code-beside object.
 */
using System;
using System.Linq;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.XamlSharp.Continuations;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI;
using Sitecore.Web.UI.WebControls;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Web;
using Sitecore.Web.UI.WebControls.Ribbons;
using Sitecore.Data.Archiving;
using Sitecore.ChangesTracker.Archiving;
using Sitecore.Globalization;
using Literal = Sitecore.Web.UI.HtmlControls.Literal;

namespace Sitecore.ChangesTracker.UI
{
  public class Comparer : SecurePage, IHasCommandContext, ISupportsContinuation
  {
    protected HtmlGenericControl Body;
    protected PlaceHolder BrowserTitle;
    protected Border ContentEditor;
    protected HtmlForm ComparerForm;
    protected ThemedImage DialogIcon;
    protected Literal DialogText;
    protected Literal DialogTitle;
    protected PlaceHolder DocumentType;
    protected Literal Literal1;
    protected PlaceHolder scLanguage;
    protected PlaceHolder Stylesheets;
    protected Ribbon ribbon;
    protected ArchivedItem arcItem;
    protected Item realItem;

    protected override void OnPreRender(EventArgs e)
    {
      base.OnPreRender(e);
      // Without a code-beside object nothing is forwarded; otherwise arc_id must be a valid Guid
      // string and both session versions must parse as integers, with missing values defaulting to
      // the content language and version 0.
      if (CodeBeside != null)
      {
        string archiveId = WebUtil.GetQueryString("arc_id");
        string dbLanguage = WebUtil.GetSessionString("arc_lang_db", Sitecore.Context.ContentLanguage.Name);
        string dbVersion = WebUtil.GetSessionString("arc_ver_db", "0");
        string cpLanguage = WebUtil.GetSessionString("arc_lang_cp", Sitecore.Context.ContentLanguage.Name);
        string cpVersion = WebUtil.GetSessionString("arc_ver_cp", "0");
        var comparerEventArgs = new ComparerEventArgs(new ViewItemInfo(dbLanguage, Convert.ToInt32(dbVersion)),
          new ViewItemInfo(cpLanguage, Convert.ToInt32(cpVersion)), new Guid(archiveId));
        // Invokes OnPreRendered by name through reflection, passing the live-side (db) and
        // archived-side (cp) language and version plus the archive ID.
        Sitecore.Reflection.ReflectionUtil.CallMethod(CodeBeside, "OnPreRendered", true,
                                                      true, comparerEventArgs);
      }
    }

    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);
      if (!IsTrackingViewState && !Sitecore.Web.UI.ViewStateDisabler.IsActive)
      {
        TrackViewState();
      }
      EnsureChildControls();
      // Reusing the key stored in view state keeps the same continuation registration across
      // postbacks; a new short ID is made only on first load or when view state holds none.
      string continuationKey = ViewState["ContinuationKey"] as string;
      if (string.IsNullOrEmpty(continuationKey))
      {
        continuationKey = Sitecore.Data.ID.NewID.ToShortID().ToString();
        ViewState["ContinuationKey"] = continuationKey;
      }
      ContinuationManager.Register(continuationKey, this);
    }

    /// <summary>
    /// Gets the command context.
    /// </summary>
    /// <returns>
    /// The command context.
    /// </returns>
    public CommandContext GetCommandContext()
    {
      string ribbonPath = "/sitecore/content/Applications/Archives/Compare Items/Ribbon";
      Item item = Client.GetItemNotNull(ribbonPath, Client.CoreDatabase);
      CommandContext commandContext = new CommandContext();
      string archiveId = WebUtil.GetQueryString("arc_id");
      // Defaults to changetracker when the query string has no archivename.
      commandContext.Parameters["archivename"] = WebUtil.GetQueryString("archivename", "changetracker");
      Assert.ArgumentNotNullOrEmpty(archiveId, "empty strings are not allowed, id");
      WebUtil.SetSessionValue("arc_id", archiveId);
      commandContext.Parameters["arc_id"] = archiveId;

      // Takes the first archived entry for this archival ID from the changetracker archive; the
      // assertion below throws when there is none.
      this.arcItem = ((ChangeTrackerArchive)ArchiveManager.Providers["changetracker"].GetArchive("changetracker", Sitecore.Context.ContentDatabase)).GetArchivedItems(new Guid(archiveId), false).FirstOrDefault();

      Assert.IsNotNull(arcItem, "Archived item not found, archivalId:" + archiveId);

      string currentLanguageName = WebUtil.GetSessionString("arc_lang_db", Sitecore.Context.ContentLanguage.Name);
      
      commandContext.Parameters["arc_lang_db"] = currentLanguageName;
      
      string currentVersionNumber = WebUtil.GetSessionString("arc_ver_db", "0");
      
      commandContext.Parameters["arc_ver_db"] = currentVersionNumber;

      // The archived side's language, which cpLanguages names in the ribbon.
      commandContext.Parameters["arc_lang_cp"] = WebUtil.GetSessionString("arc_lang_cp", Sitecore.Context.ContentLanguage.Name);
      
      // Loads the live item with the archived item's ID in the language and version chosen for the
      // db side, so a compare:set_db choice in the gallery changes which live version is compared.
      this.realItem = Sitecore.Context.ContentDatabase.GetItem(Sitecore.Data.ID.Parse(arcItem.ItemId), Language.Parse(currentLanguageName),
                                        Sitecore.Data.Version.Parse(currentVersionNumber));
      
      if (realItem != null)
      {
        // GalleryLanguagesForm reads itm_id from session to list this item's languages; when the
        // live item is not found, the previous session value is left in place.
        WebUtil.SetSessionValue("itm_id", realItem.ID.ToString());

        commandContext.Parameters["itm_id"] = realItem.ID.ToString();
      }

      commandContext.RibbonSourceUri = item.Uri;
      return commandContext;
    }
  }
}
