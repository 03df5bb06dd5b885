/*
 * Ribbon panel that renders, as raw HTML, the start and end dates of a range held in session under
 * "cht_sdate" and "cht_edate". Each date gets a selector with a previous arrow, a clickable block
 * (day, weekday, month, year, time) and a next arrow. Each selector wires its links to Sheer
 * commands whose names end with "start" or "end". Text is formatted with the current user's
 * profile culture. The panel only displays values; the commands invoked from the links are what
 * change them.
 */
using System;
using System.Globalization;
using System.Web;
using System.Web.UI;
using Sitecore.Data.Items;
using Sitecore.Diagnostics;
using Sitecore.Globalization;
using Sitecore.Resources;
using Sitecore.Shell.Framework.Commands;
using Sitecore.Shell.Web.UI.WebControls;
using Sitecore.Text;
using Sitecore.Web;
using Sitecore.Web.UI.Sheer;
using Sitecore.Web.UI.WebControls.Ribbons;
using Sitecore.Applications.WebEdit.Dialogs.DateSelector;
using Sitecore.Web.UI.HtmlControls;
using Context = Sitecore.Context;

namespace Sitecore.ChangesTracker.UI
{
    public class PreviewDatePanel : RibbonPanel
    {
        /// <summary>
        /// Reads and writes the WebEdit current date, which is separate from the two session dates
        /// this panel draws.
        /// </summary>
        public DateTime Current
        {
            get
            {
                return WebEditUtil.GetCurrentDate();
            }
            set
            {
                WebEditUtil.SetCurrentDate(value);
            }
        }

        /// <summary>
        /// Ribbon, button and context are only null-checked. The markup depends solely on session
        /// values and the user's culture.
        /// </summary>
        public override void Render(HtmlTextWriter output, Ribbon ribbon, Item button, CommandContext context)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(ribbon, "ribbon");
            Assert.ArgumentNotNull(button, "button");
            Assert.ArgumentNotNull(context, "context");

            Render(output);
        }

        private static void Render(HtmlTextWriter output)
        {
            Assert.ArgumentNotNull(output, "output");

            CultureInfo culture = Context.User.Profile.Culture;

            output.Write("<table id=\"scPreviewDatePanel\" class=\"scRibbonToolbarDatePanel\" border=\"0\" cellspacing=\"0\" cellpadding=\"0\">");

            RenderRow(output, culture);

            output.Write("</table>");
        }

        private static void RenderRow(HtmlTextWriter output, CultureInfo culture)
        {
            output.Write("<tr style=\"height: 10px\">");

            // The defaults differ: start falls back to today at midnight, end to the current time.
            // For example, at 14:30 with nothing stored, start shows 12:00 and end shows 02:30
            // under a 12-hour culture.
            RenderSelector(output, WebUtil.GetSessionDateTime("cht_sdate", DateTime.Today), culture, "start");

            RenderSelector(output, WebUtil.GetSessionDateTime("cht_edate", DateTime.Now), culture, "end");

            output.Write("</tr>");
        }

        private static void RenderSelector(HtmlTextWriter output, DateTime date, CultureInfo culture, string postfix)
        {
            output.Write("<td>");
            RenderPreviousButton(output, postfix);
            output.Write("</td>");
            output.Write("<td>");
            // The postfix is appended to the command name, so the end selector invokes
            // "restore:SelectDateend" and the start one "restore:SelectDatestart".
            output.Write("<a href=\"#\" title=\"Change " + postfix + " date and time.\" class=\"scRibbonToolbarDateMonthSelector\" onclick=\"javascript:return scForm.invoke('restore:SelectDate" + postfix + "')\">");
            output.Write("<table border=\"0\" cellspacing=\"0\" cellpadding=\"0\"><tr>");

            // Day and weekday span two rows so month and year stack beside them. The third row
            // holds the time across all three columns.
            output.Write("<td rowspan=\"2\">");
            RenderDay(output, date, culture);
            output.Write("</td>");

            output.Write("<td rowspan=\"2\">");
            RenderDayOfWeek(output, date, culture);
            output.Write("</td>");

            output.Write("<td class=\"scRibbonToolbarDateMonthCell\">");
            RenderMonth(output, date, culture);
            output.Write("</td>");

            output.Write("</tr>");

            output.Write("<tr>");
            output.Write("<td class=\"scRibbonToolbarDateYearCell\">");
            RenderYear(output, date, culture);
            output.Write("</td>");
            output.Write("</tr>");

            output.Write("<tr><td colspan=\"3\">");

            RenderTime(output, date, culture);

            output.Write("</td></tr>");

            output.Write("</table>");
            output.Write("</a>");
            output.Write("</td>");

            output.Write("<td rowspan=\"2\">");
            RenderNextButton(output, postfix);
            output.Write("</td>");
        }

        private static void RenderDay(HtmlTextWriter output, DateTime date, CultureInfo cultureInfo)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(cultureInfo, "cultureInfo");

            output.Write("<div class=\"\">");
            // The day number is written as a plain integer, with no culture formatting.
            output.Write(date.Day);
            output.Write("</div>");
        }

        private static void RenderDayOfWeek(HtmlTextWriter output, DateTime date, CultureInfo cultureInfo)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(cultureInfo, "cultureInfo");

            output.Write("<div class=\"scRibbonToolbarDateDayOfWeek\">");
            // "dddd" gives the full weekday name in the given culture.
            output.Write(date.ToString("dddd", cultureInfo));
            output.Write("</div>");
        }

        private static void RenderMonth(HtmlTextWriter output, DateTime date, CultureInfo cultureInfo)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(cultureInfo, "cultureInfo");

            output.Write("<div class=\"\">");
            output.Write(date.ToString("MMMM", cultureInfo));
            output.Write("</div>");
        }


        private static void RenderNextButton(HtmlTextWriter output, string postfix)
        {
            Assert.ArgumentNotNull(output, "output");

            // As with the selector link, the command name is "restore:next" plus the postfix, for
            // example "restore:nextstart".
            output.Write("<a href=\"#\" class=\"scRibbonToolbarDateNext\" onclick=\"javascript:return scForm.invoke('restore:next" + postfix + "')\" >");

            // The tooltip text goes through Translate.Text, so it follows the Sitecore dictionary
            // for the client language.
            var image = new ImageBuilder { Src = "Applications/32x32/navigate_right.png", Width = 16, Height = 16, Alt = Translate.Text("Next Day") };

            output.Write(image.ToString());

            output.Write("</a>");
        }

        private static void RenderPreviousButton(HtmlTextWriter output, string postfix)
        {
            Assert.ArgumentNotNull(output, "output");

            // Builds "restore:prevstart" or "restore:prevend" from the postfix.
            output.Write("<a href=\"#\" class=\"scRibbonToolbarDatePrevious\" onclick=\"javascript:return scForm.invoke('restore:prev" + postfix + "')\">");

            var image = new ImageBuilder { Src = "Applications/32x32/navigate_left.png", Width = 16, Height = 16, Alt = Translate.Text("Previous Day") };

            output.Write(image.ToString());

            output.Write("</a>");
        }

        private static void RenderTime(HtmlTextWriter output, DateTime date, CultureInfo cultureInfo)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(cultureInfo, "cultureInfo");

            // A 12-hour clock is used when the culture defines either an AM or a PM designator.
            // Only a culture with both empty gets the 24-hour "HH" form, for example "14:30"
            // instead of "02:30 PM".
            bool amPmDesignatorPresent = !string.IsNullOrEmpty(cultureInfo.DateTimeFormat.PMDesignator) ||
                                         !string.IsNullOrEmpty(cultureInfo.DateTimeFormat.AMDesignator);

            output.Write("<div class=\"\">");

            if (amPmDesignatorPresent)
            {
                output.Write(date.ToString("hh", cultureInfo));
            }
            else
            {
                output.Write(date.ToString("HH", cultureInfo));
            }

            // The separator comes from the culture rather than a fixed colon.
            output.Write(cultureInfo.DateTimeFormat.TimeSeparator);
            output.Write(date.ToString("mm", cultureInfo));

            if (amPmDesignatorPresent)
            {
                output.Write("<span class=\"scRibbonToolbarDateTimeDesignator\">");
                // "tt" prints the culture's designator for the hour, such as "PM" for 14:30.
                output.Write(date.ToString("tt", cultureInfo));
                output.Write("</span>");
            }
            output.Write("</div>");
        }

        private static void RenderYear(HtmlTextWriter output, DateTime date, CultureInfo cultureInfo)
        {
            Assert.ArgumentNotNull(output, "output");
            Assert.ArgumentNotNull(cultureInfo, "cultureInfo");

            output.Write("<div class=\"\">");
            output.Write(date.ToString("yyyy", cultureInfo));

            output.Write("</div>");
        }

        /// <summary>
        /// Sends the top window to the "url" query-string value. The value is URL-decoded first,
        /// then wrapped in a UrlString before being embedded in the evaluated script.
        /// </summary>
        private void Update()
        {
            SheerResponse.Eval("window.top.location='" + new UrlString(HttpUtility.UrlDecode(WebUtil.GetQueryString("url"))) +
                               "'");
        }
    }
}
