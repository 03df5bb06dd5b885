/*
 * Command that opens a comparison between an archived entry and the live item it came from. It
 * takes the entry id from the "item" parameter and the archive name from "archivename", falling
 * back to "changetracker". It alerts and stops if the id is empty, the entry is missing, or the
 * item no longer exists in the content database. Otherwise it opens the Compare Items application
 * for ordinary items, or the TemplateComparer modal dialog for template entries.
 */
namespace Sitecore.ChangesTracker.Commands
{
  using Sitecore;
  using Sitecore.ChangesTracker.Archiving;
  using Sitecore.Data.Archiving;
  using Sitecore.Diagnostics;
  using Sitecore.Shell.Framework.Commands;
  using Sitecore.StringExtensions;
  using Sitecore.Text;
  using Sitecore.Web;
  using Sitecore.Web.UI.Sheer;
  using System;

  /// <summary>
  /// Opens a comparison dialog for preview vs current versions
  /// </summary>
  [Serializable]
  public class Compare : Command
  {
    public override void Execute(CommandContext context)
    {
      Assert.ArgumentNotNull(context, "context");
      // Only the first '|'-separated value is used; a missing parameter becomes an empty string
      // and triggers the alert below.
      string item = (context.Parameters["item"] ?? string.Empty).Split(new char[] { '|' })[0];
      string arcName = context.Parameters["archivename"];
      if (string.IsNullOrEmpty(arcName))
      {
        arcName = "changetracker";
      }

      if (string.IsNullOrEmpty(item))
      {
        SheerResponse.Alert("Select an item first.");
        return;
      }

      // The provider is always "changetracker", while the archive name can come from the
      // parameter. new Guid throws on a malformed id, and the direct cast throws if the archive is
      // not a ChangeTrackerArchive.
      ChangeTrackerArchiveEntry entry = ((ChangeTrackerArchive)ArchiveManager.Providers["changetracker"].GetArchive(arcName, Context.ContentDatabase)).GetSingleEntry(new Guid(item));
      if (entry == null)
      {
        SheerResponse.Alert("Item not found.");
        return;
      }

      // The entry must still have a live counterpart; an archived item that was later deleted has
      // nothing to compare against.
      if (Context.ContentDatabase.GetItem(entry.ItemId) == null)
      {
        SheerResponse.Alert("There is no item to compare in database {0}.".FormatWith(Context.ContentDatabase.Name));
        return;
      }

      if (!entry.IsTemplate)
      {
        UrlHandle handle = new UrlHandle();
        UrlString urlString = new UrlString();
        urlString.Append("hdl", handle.Handle);
        urlString.Append("arc_id", item);
        urlString.Append("archivename", arcName);

        // These arc_* session values are removed before the compare application is launched.
        WebUtil.RemoveSessionValue("arc_ver_db");
        WebUtil.RemoveSessionValue("arc_ver_cp");
        WebUtil.RemoveSessionValue("arc_lang_cp");
        WebUtil.RemoveSessionValue("arc_lang_db");

        Shell.Framework.Windows.RunApplication("/sitecore/content/Applications/Archives/Compare Items", urlString.ToString());
      }
      else
      {
        // Template entries use a separate control that receives the entry id and archive name as
        // arcid and arcName.
        UrlString urlString = new UrlString(UIUtil.GetUri("control:Sitecore.ChangesTracker.UI.TemplateComparer"));
        urlString.Add("arcid", item);
        urlString.Add("arcName", arcName);
        SheerResponse.ShowModalDialog(urlString.ToString(), "1125", "500", String.Empty, false);
        SheerResponse.SetLocation(String.Empty);
      }
    }
  }
}
