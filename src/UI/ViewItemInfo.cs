using System;

namespace Sitecore.ChangesTracker.UI
{
    /// <summary>
    /// Holds a language name and version number as given to the constructor; neither can change
    /// after construction.
    /// </summary>
    public class ViewItemInfo
    {
        string lnaguage;
        int version;

        public ViewItemInfo(string language, int version)
        {
            this.lnaguage = language;
            this.version = version;
        }

        public string Lnaguage
        {
            get { return lnaguage; }
        }
        public int Version
        {
            get { return version; }
        }
    }
}
