/*
 * Immutable holder that pairs a language name with a version number, both set once in the
 * constructor and exposed through read-only properties.
 */
using System;

namespace Sitecore.ChangesTracker.UI
{
    public class ViewItemInfo
    {
        string language;
        int version;

        public ViewItemInfo(string language, int version)
        {
            this.language = language;
            this.version = version;
        }

        public string Language
        {
            get { return language; }
        }
        public int Version
        {
            get { return version; }
        }
    }
}
