/*
 * Opens the Audit Points application as different users and checks what the list shows and what
 * its commands do to it. The admin sees every user's points with the newest first, while an editor
 * sees only their own. Deleting a selected row and moving the date range both update the list
 * shown at the top of the desktop.
 */
using Sitecore.Data.Items;
using Sitecore.Hosting;
using Xunit;

namespace Sitecore.ChangesTracker.Tests
{
    /// <summary>The audit points viewer as the host opens it from its application item.</summary>
    public class ViewerTests : HostFixture
    {
        private const string Viewer = "/sitecore/content/Applications/Archives/Audit Points";

        [Fact]
        public void ViewerListsTheUsersPointsOfTheRangeAndHandsTheSelectionToCommands()
        {
            Item mine = Create(Content, "Mine", TemplateIDs.Folder);
            Host.SignIn("sitecore\\admin", true);
            Create(Content, "Theirs", TemplateIDs.Folder);

            string all = Desktop.Open(Viewer).Html;
            // Theirs was created later, so it appears above Mine.
            Assert.True(all.IndexOf("<span>Theirs</span>") < all.IndexOf("<span>Mine</span>"));

            Host.SignIn("sitecore\\editor", false);
            string own = Desktop.Open(Viewer).Html;
            Assert.Contains("<span>Mine</span>", own);
            Assert.DoesNotContain("<span>Theirs</span>", own);
            Assert.Contains("restore:nextstart", own);

            Desktop.Select(1);
            Desktop.Invoke("restore:delete");
            Desktop.Answer("yes");
            Assert.Empty(Entries(mine.ID));
            Assert.DoesNotContain("<span>Mine</span>", Desktop.Top.Html);

            Create(Content, "Today", TemplateIDs.Folder);
            Desktop.Invoke("restore:nextend");
            // Moving the range end takes in the point just created, and moving the start then
            // leaves it out.
            Assert.Contains("<span>Today</span>", Desktop.Top.Html);
            Desktop.Invoke("restore:nextstart");
            Assert.DoesNotContain("<span>Today</span>", Desktop.Top.Html);
        }
    }
}
