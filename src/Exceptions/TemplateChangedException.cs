using System;

namespace Sitecore.ChangesTracker.Exceptions
{
    /// <summary>
    /// Thrown when an item cannot be restored because its template changed or was deleted after the
    /// audit point was taken.
    /// </summary>
    public class TemplateChangedException : Exception
    {
        public TemplateChangedException(string message, string itemPath)
            : base(message)
        {
            this.ItemPath = itemPath;
        }

        public string ItemPath { get; private set; }
    }
}
