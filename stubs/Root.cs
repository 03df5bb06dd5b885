// Stand-in for the host CMS API: the root types of the Sitecore namespace that the module uses.
using System;
using System.Globalization;
using Sitecore.Data;
using Sitecore.Data.Items;
using Sitecore.Globalization;
using Sitecore.Security.Accounts;
using Sitecore.Web.UI.Sheer;

namespace Sitecore
{
    /// <summary>The request context: who is signed in, which database and language the editor shows.</summary>
    public static class Context
    {
        /// <summary>
        /// The user and the content database are held in static fields here, so every thread and
        /// request shares them, whereas Sitecore keeps its context per request.
        /// </summary>
        private static User user;
        private static Database contentDatabase;

        public static User User
        {
            get { return user ?? (user = new User("sitecore\\Anonymous", false)); }
            set { user = value; }
        }

        public static bool IsAdministrator { get { return User.IsAdministrator; } }

        public static Database ContentDatabase
        {
            get { return contentDatabase ?? (contentDatabase = Configuration.Factory.GetDatabase("master")); }
            set { contentDatabase = value; }
        }

        public static Language ContentLanguage { get; set; } = Language.Parse("en");

        public static ClientPage ClientPage { get; set; } = new ClientPage();

        public static string GetUserName() { return User.Name; }
    }

    public static class Client
    {
        public static Database ContentDatabase { get { return Context.ContentDatabase; } }

        public static Database CoreDatabase { get { return Configuration.Factory.GetDatabase("core"); } }

        public static Item GetItemNotNull(string path, Database database)
        {
            Item item = database.GetItem(path);
            if (item == null) throw new InvalidOperationException("Item not found: " + path);
            return item;
        }
    }

    public static class DateUtil
    {
        public static DateTime IsoDateToDateTime(string isoDate)
        {
            return ParseDateTime(isoDate, DateTime.MinValue);
        }

        public static DateTime ParseDateTime(string value, DateTime defaultValue)
        {
            DateTime result;
            if (DateTime.TryParseExact(value, new[] { "yyyyMMddTHHmmss", "yyyyMMdd" }, CultureInfo.InvariantCulture, DateTimeStyles.None, out result)) return result;
            return DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out result) ? result : defaultValue;
        }

        public static string FormatShortDateTime(DateTime date, CultureInfo culture)
        {
            return date.ToString("g", culture);
        }

        public static string ToIsoDate(DateTime date) { return date.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture); }
    }

    public static class StringUtil
    {
        public static string Left(string text, int length)
        {
            return text.Length <= length ? text : text.Substring(0, length);
        }
    }

    public static class UIUtil
    {
        /// <summary>"control:Name" becomes the URL of the dialog whose layout is named Name.</summary>
        public static string GetUri(string uri)
        {
            return uri.StartsWith("control:") ? "/sitecore/shell/default.aspx?xmlcontrol=" + uri.Substring(8) : uri;
        }

        /// <summary>
        /// This always returns false here, whereas Sitecore checks the browser that sent the
        /// request.
        /// </summary>
        public static bool IsIE() { return false; }
    }

    public static class TemplateIDs
    {
        public static readonly ID Template = ID.Parse("{AE205D6E-5343-4DD1-B96B-2F2BBFB76943}");
        public static readonly ID TemplateSection = ID.Parse("{1049BE2C-6D2A-4EAE-BBF7-A7022B04B2AB}");
        public static readonly ID TemplateField = ID.Parse("{DABC8C4F-42A0-411A-810D-4C5DC3FE2FD5}");
        public static readonly ID Folder = ID.Parse("{755849BC-DE15-4E5E-9BA7-38B545030E07}");
    }

    public static class TemplateFieldIDs
    {
        public static readonly ID Type = ID.Parse("{62FE7DEE-20F8-4531-84C2-D1202E987460}");
        public static readonly ID Shared = ID.Parse("{BCBB8C0E-0420-4EC3-BCDE-F7BEC6A2B320}");
        public static readonly ID Unversioned = ID.Parse("{4509932B-D804-4677-B4DF-3616DAD7DCD5}");
        public static readonly ID Blob = ID.Parse("{6CB5BF30-782B-4575-95B5-402764F996E4}");
    }

    public static class Constants
    {
        public static readonly DateTime NullDate = DateTime.MinValue;
    }
}
