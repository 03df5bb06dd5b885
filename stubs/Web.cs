// Stand-in for the host CMS API: session and query string, the Sheer UI response, client pipelines and continuations.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Reflection;
using Sitecore.Web.UI.XamlSharp.Continuations;

namespace Sitecore.Web
{
    /// <summary>The session is a dictionary; the query string is that of the open page or command.</summary>
    public static class WebUtil
    {
        public static Dictionary<string, object> Session { get; } = new Dictionary<string, object>();

        public static NameValueCollection QueryString { get; set; } = new NameValueCollection();

        public static string GetQueryString(string key) { return GetQueryString(key, string.Empty); }

        public static string GetQueryString(string key, string defaultValue) { return QueryString[key] ?? defaultValue; }

        public static string GetSessionString(string key) { return GetSessionString(key, null); }

        public static string GetSessionString(string key, string defaultValue)
        {
            object value;
            return Session.TryGetValue(key, out value) && value != null ? value.ToString() : defaultValue;
        }

        public static DateTime GetSessionDateTime(string key, DateTime defaultValue)
        {
            object value;
            if (!Session.TryGetValue(key, out value) || value == null) return defaultValue;
            return value is DateTime ? (DateTime)value : DateUtil.ParseDateTime(value.ToString(), defaultValue);
        }

        public static void SetSessionValue(string key, object value) { Session[key] = value; }

        public static void RemoveSessionValue(string key) { Session.Remove(key); }
    }

    /// <summary>A handle under which a page keeps what it hands to the next one.</summary>
    public class UrlHandle
    {
        public string Handle { get; } = Data.ID.NewID.ToShortID();
    }

    public static class WebEditUtil
    {
        public static DateTime GetCurrentDate() { return WebUtil.GetSessionDateTime("sc_date", DateTime.Now); }

        public static void SetCurrentDate(DateTime date) { WebUtil.SetSessionValue("sc_date", date); }
    }
}

namespace Sitecore.Web.UI
{
    public static class ViewStateDisabler
    {
        public static bool IsActive { get { return false; } }
    }
}

namespace Sitecore.Web.UI.XamlSharp.Continuations
{
    public interface ISupportsContinuation
    {
    }
}

namespace Sitecore.Web.UI.Sheer
{
    /// <summary>What the server tells the browser; the host prints each line.</summary>
    public static class SheerResponse
    {
        /// <summary>
        /// Sitecore sends these as client commands in the response; here each call only appends a
        /// text line with a prefix.
        /// </summary>
        public static List<string> Output { get; } = new List<string>();

        public static void Alert(string text, params string[] arguments) { Output.Add("alert: " + text); }

        public static void Confirm(string text) { Output.Add("confirm: " + text); }

        public static void Eval(string script) { Output.Add("eval: " + script); }

        public static void SetLocation(string url) { Output.Add("location: " + url); }

        public static void ShowModalDialog(string url, bool response) { Output.Add("dialog: " + url); }

        /// <summary>
        /// width and height, which in Sitecore size the dialog, are ignored here, as are the other
        /// arguments.
        /// </summary>
        public static void ShowModalDialog(string url, string width, string height, string message, bool response) { Output.Add("dialog: " + url); }
    }

    public class Message
    {
        public Message(string name, NameValueCollection arguments)
        {
            Name = name;
            Arguments = arguments;
        }

        public string Name { get; private set; }

        public NameValueCollection Arguments { get; private set; }

        /// <summary>Reads a click, "name(key=value,...)".</summary>
        public static Message Parse(string click)
        {
            int open = click.IndexOf('(');
            var arguments = new NameValueCollection();
            if (open >= 0)
            {
                foreach (string pair in click.Substring(open + 1).TrimEnd(')').Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    if (eq > 0) arguments[pair.Substring(0, eq).Trim()] = pair.Substring(eq + 1);
                }
            }

            return new Message(open < 0 ? click.Trim() : click.Substring(0, open).Trim(), arguments);
        }
    }

    public class CustomData : Dictionary<string, object>
    {
        public new object this[string key]
        {
            get
            {
                object value;
                return TryGetValue(key, out value) ? value : null;
            }
            set { base[key] = value; }
        }
    }

    /// <summary>
    /// The arguments of a client pipeline: the named method runs at once and again on the postback
    /// that carries the user's answer, as long as it waits for one.
    /// </summary>
    public class ClientPipelineArgs
    {
        public ClientPipelineArgs() : this(new NameValueCollection()) { }

        public ClientPipelineArgs(NameValueCollection parameters) { Parameters = parameters; }

        public NameValueCollection Parameters { get; set; }

        public CustomData CustomData { get; } = new CustomData();

        public bool IsPostBack { get; private set; }

        public string Result { get; private set; }

        public bool HasResult { get { return !string.IsNullOrEmpty(Result) && Result != "undefined"; } }

        internal bool Waiting { get; private set; }

        private object target;
        private string method;

        public void WaitForPostBack() { Waiting = true; }

        /// <summary>The pipeline waiting for the user's answer, if any.</summary>
        public static ClientPipelineArgs Pending { get; private set; }

        internal void Start(object target, string method)
        {
            this.target = target;
            this.method = method;
            Invoke();
        }

        /// <summary>The host posts the user's answer back to the waiting pipeline.</summary>
        public static void Answer(string result)
        {
            var args = Pending;
            if (args == null) throw new InvalidOperationException("No pipeline is waiting for an answer.");
            args.IsPostBack = true;
            args.Result = result;
            args.Invoke();
        }

        /// <summary>
        /// Sitecore resumes a waiting pipeline from a real postback. This stub instead keeps the
        /// waiting args in the static Pending, clears it before each call and sets it again in
        /// finally only if the method called WaitForPostBack. So at most one pipeline waits at a
        /// time.
        /// </summary>
        private void Invoke()
        {
            Waiting = false;
            Pending = null;
            MethodInfo info = target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                info.Invoke(target, new object[] { this });
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
            finally
            {
                if (Waiting) Pending = this;
            }
        }
    }

    /// <summary>The page the user has open, as Context.ClientPage gives it.</summary>
    public class ClientPage
    {
        /// <summary>True while the host handles a postback event or message rather than the first load.</summary>
        public bool IsEvent { get; set; }

        public void Start(object target, string method, ClientPipelineArgs args) { args.Start(target, method); }

        public void AddControl(System.Web.UI.Control parent, System.Web.UI.Control control) { parent.Controls.Add(control); }
    }
}

namespace Sitecore.Web.UI.WebControls
{
    using Sitecore.Web.UI.Sheer;

    public class ContinuationManager
    {
        private static readonly Dictionary<string, ISupportsContinuation> registered = new Dictionary<string, ISupportsContinuation>();

        public static ContinuationManager Current { get; } = new ContinuationManager();

        public static void Register(string key, ISupportsContinuation target) { registered[key] = target; }

        public void Start(ISupportsContinuation target, string method, ClientPipelineArgs args) { Context.ClientPage.Start(target, method, args); }

        public void Start(ISupportsContinuation target, string method) { Start(target, method, new ClientPipelineArgs()); }
    }
}
