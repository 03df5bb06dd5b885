/*
 * Fills a gallery drop-down with version options, either for the live item when the query string
 * has view=_db or for the stored audit point when it has view=_cp. Each option click sends
 * "compare:set_db" or "compare:set_cp" with a language and version. HandleMessage saves that
 * version in the session, tells the parent form to refresh and closes the gallery. The form reads
 * its state only from session keys: itm_id, arc_lang_db, arc_ver_db, versions, arc_lang_cp and
 * arc_ver_cp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Sitecore.Collections;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.IO;
using Sitecore.Shell.Applications.ContentManager.Galleries;
using Sitecore.Shell.Framework;
using Sitecore.Text;
using Sitecore.Web.UI.HtmlControls;
using Sitecore.Web.UI.Pages;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls;
using Sitecore.Web.UI.XmlControls;
using Sitecore.Web;

namespace Sitecore.ChangesTracker.UI
{
    public class GalleryVersionsForm : GalleryForm
    {
        protected GalleryMenu Options;
        protected Scrollbox Versions;

        protected override void OnLoad(EventArgs e)
        {
            Assert.ArgumentNotNull(e, "e");
            base.OnLoad(e);
            // Options are built only on the first load and not on Sheer events, so they are not
            // added twice.
            if (!Context.ClientPage.IsEvent)
            {
                string strView = WebUtil.GetQueryString("view");
                // This gives "compare:set_db" or "compare:set_cp", matching the cases in
                // HandleMessage.
                string strCommand = "compare:set" + strView;

                if (strView == "_db")
                {
                    Item item = GetCurrentItem();
                    if (item != null)
                    {
                        Item[] itmVersions = item.Versions.GetVersions();
                        // Walks the array backwards, so options appear in the reverse of the order
                        // GetVersions returns.
                        for (int v = itmVersions.Length - 1; v >= 0; v--)
                        {
                            Item itmVersion = itmVersions[v];
                            if (strView == "_db")
                                BuildVersionsList(strCommand, item.Version.Number.ToString(), item.Language.Name, itmVersion.Statistics.UpdatedBy, itmVersion.Statistics.Updated, itmVersion.Version.Number.ToString());
                        }
                    }
                }

                if (strView == "_cp")
                {
                    // The audit point's versions
                    string strArchVerList = WebUtil.GetSessionString("versions");
                    if (!string.IsNullOrEmpty(strArchVerList))
                    {
                        StringList archiveVersions = new StringList();
                        // The session string is a flat run of triples: version|updated|updatedBy.
                        // Two versions give six parts.
                        archiveVersions.AddRange(strArchVerList.Split('|'));

                        string strCPLang = WebUtil.GetSessionString("arc_lang_cp", Context.ContentLanguage.Name);

                        // With no stored audit-point version, the highest version number in the
                        // list is marked as current.
                        string strCPVer = WebUtil.GetSessionString("arc_ver_cp", GetLatestVersion(archiveVersions));
                        // The Count - 2 bound skips an incomplete trailing triple. With 7 parts, i
                        // takes the values 0 and 3 and then stops, because 6 is not below 5.
                        for (int i = 0; i < archiveVersions.Count - 2; i = i + 3)
                        {
                            // An unreadable date becomes DateTime.MinValue, which
                            // BuildVersionsList shows as "[Not set]".
                            BuildVersionsList(strCommand, strCPVer, strCPLang, archiveVersions[i + 2], DateUtil.ParseDateTime(archiveVersions[i + 1], DateTime.MinValue), archiveVersions[i]);
                        }
                    }
                }

            }
        }

        public GalleryVersionsForm()
        {
        }


        private void BuildVersionsList(string command, string currentVersion, string currentLanguage, string updatedBy, DateTime updated, string version)
        {
            // Adds one option control to the Versions scrollbox for each call; the assert fails if
            // the control is not defined.
            XmlControl option = ControlFactory.GetControl("Gallery.Versions.Option") as XmlControl;
            Assert.IsNotNull(option, typeof(XmlControl), "Xml Control \"{0}\" not found", new object[] { "Gallery.Versions.Option" });
            Context.ClientPage.AddControl(Versions, option);
            CultureInfo culture = Context.User.Profile.Culture;
            string date = (updated == DateTime.MinValue) ? Translate.Text("[Not set]") : DateUtil.FormatShortDateTime(updated, culture);
            string user = (updatedBy.Length == 0) ? "-" : updatedBy;
            string number = version + ".";
            // The current version gets a bordered, shaded box; the others get plain padding of
            // about the same size.
            if (version == currentVersion) number = "<div style=\"border:1px solid #8f99b5;background:#d9eafc;padding:2px 6px 2px 6px\">" + number + "</div>";
            else number = "<div style=\"padding:3px 7px 3px 7px\">" + number + "</div>";
            option["Number"] = number;

            option["Header"] = Translate.Text("Modified <b>{0}</b> by <b>{1}</b>.", new object[] { date, user });
            // Example: "compare:set_cp(language=en,version=2)".
            option["Click"] = string.Format(command + "(language={0},version={1})", currentLanguage, version);
        }

        // Gets the last edited version of the history.
        private string GetLatestVersion(StringList versions)
        {
            int maxVersion = 0;
            // Reads every third part as a version number. Non-numeric text makes Convert.ToInt32
            // throw, and an empty list gives "0".
            for (int i = 0; i < versions.Count - 2; i = i + 3)
            {
                int curVer = Convert.ToInt32(versions[i]);
                if (curVer > maxVersion) maxVersion = curVer;
            }
            return maxVersion.ToString();
        }


        public override void HandleMessage(Message message)
        {
            Assert.ArgumentNotNull(message, "message");
            // Click events are ignored. Every other message, including ones passed on to
            // base.Invoke, refreshes the parent and closes the gallery.
            if (message.Name != "event:click")
            {
                switch (message.Name)
                {
                    case "compare:set_db":
                        WebUtil.SetSessionValue("arc_ver_db", message.Arguments["version"]);
                        break;

                    case "compare:set_cp":
                        WebUtil.SetSessionValue("arc_ver_cp", message.Arguments["version"]);
                        break;

                    default:
                        base.Invoke(message, true);
                        break;
                }

                SheerResponse.Eval("scForm.getParentForm().invoke(\"archive:refresh\")");
                SheerResponse.Eval("scForm.getParentForm().Content.closeGallery(scForm.browser.getFrameElement().id)");
            }
        }

        private static Item GetCurrentItem()
        {
            string itemId = WebUtil.GetSessionString("itm_id");
            string languageName = WebUtil.GetSessionString("arc_lang_db");
            Language lang = string.IsNullOrEmpty(languageName) ? Context.ContentLanguage : Language.Parse(languageName);
            // Without a stored arc_ver_db, version "0" is parsed. If the indexer finds no item,
            // OnLoad builds no options.
            Sitecore.Data.Version version = Sitecore.Data.Version.Parse(WebUtil.GetSessionString("arc_ver_db") ?? "0");
            return Context.ContentDatabase.Items[itemId, lang, version];
        }

    }
}
