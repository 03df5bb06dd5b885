// Stand-in for the host CMS API: events, diagnostics, globalization, caches, text helpers, security and reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using Sitecore.Configuration;
using Sitecore.Data;
using Sitecore.Data.Items;

namespace Sitecore.Events
{
    public class SitecoreEventArgs : EventArgs
    {
        public SitecoreEventArgs(string eventName, object[] parameters)
        {
            EventName = eventName;
            Parameters = parameters;
        }

        public string EventName { get; private set; }
        public object[] Parameters { get; private set; }
    }

    /// <summary>Raises an event to the handlers that the configuration registers under events/event[@name].</summary>
    public static class Event
    {
        public static void RaiseEvent(string eventName, params object[] parameters)
        {
            var args = new SitecoreEventArgs(eventName, parameters);
            foreach (XmlNode node in Factory.Configuration.DocumentElement.SelectNodes("events/event[@name='" + eventName + "']/handler"))
            {
                object handler = Factory.CreateObject(node);
                MethodInfo method = handler.GetType().GetMethod(node.Attributes["method"].Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                try
                {
                    method.Invoke(handler, new object[] { null, args });
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
        }

        public static object ExtractParameter(EventArgs args, int index)
        {
            var parameters = ((SitecoreEventArgs)args).Parameters;
            return index < parameters.Length ? parameters[index] : null;
        }
    }
}

namespace Sitecore.Diagnostics
{
    public static class Assert
    {
        public static void ArgumentNotNull(object argument, string argumentName)
        {
            if (argument == null) throw new ArgumentNullException(argumentName);
        }

        public static void ArgumentNotNullOrEmpty(string argument, string argumentName)
        {
            if (string.IsNullOrEmpty(argument)) throw new ArgumentException("Null or empty argument", argumentName);
        }

        public static void ResultNotNull(object result, string message)
        {
            if (result == null) throw new InvalidOperationException(message);
        }

        public static void IsNotNull(object value, string message)
        {
            if (value == null) throw new InvalidOperationException(message);
        }

        public static void IsNotNull(object value, Type type)
        {
            IsNotNull(value, "Value of type " + type.FullName + " is null.");
        }

        public static void IsNotNull(object value, Type type, string format, params object[] args)
        {
            IsNotNull(value, type.FullName + ": " + string.Format(format, args));
        }
    }

    /// <summary>Keeps the log lines, which the host prints.</summary>
    public static class Log
    {
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>
        /// Audit and error entries only go to the in-memory Lines list here, whereas Sitecore
        /// writes them through its logging framework to the log files.
        /// </summary>
        public static void Audit(object owner, string format, params string[] parameters)
        {
            Lines.Add("AUDIT (" + Context.GetUserName() + "): " + string.Format(format, parameters));
        }

        public static void Audit(Type owner, string format, params string[] parameters)
        {
            Audit((object)owner, format, parameters);
        }

        /// <summary>
        /// The owner argument is ignored here, whereas Sitecore uses it to tie the entry to the
        /// owner's type.
        /// </summary>
        public static void Error(string message, object owner)
        {
            Lines.Add("ERROR " + message);
        }
    }

    public static class AuditFormatter
    {
        public static string FormatItem(Item item)
        {
            return item.Database.Name + ":" + item.Paths.Path + ", language: " + item.Language + ", version: " + item.Version + ", id: " + item.ID;
        }
    }

    /// <summary>Logs an operation that takes longer than the threshold in milliseconds.</summary>
    public class LongRunningOperationWatcher : IDisposable
    {
        private readonly Stopwatch watch = Stopwatch.StartNew();
        private readonly int threshold;
        private readonly string message;

        public LongRunningOperationWatcher(int threshold, string format, params string[] parameters)
        {
            this.threshold = threshold;
            message = string.Format(format, parameters);
        }

        public void Dispose()
        {
            if (watch.ElapsedMilliseconds > threshold) Log.Lines.Add("WARN Long running operation: " + message);
        }
    }

    /// <summary>Counts the nesting of a named operation on this thread; Exceeded once it goes past the limit.</summary>
    public class RecursionLimit : IDisposable
    {
        [ThreadStatic] private static Dictionary<string, int> depths;
        private readonly string name;

        public RecursionLimit(string name, int maxDepth)
        {
            this.name = name;
            if (depths == null) depths = new Dictionary<string, int>();
            int depth;
            depths.TryGetValue(name, out depth);
            depths[name] = ++depth;
            Exceeded = depth > maxDepth;
        }

        public bool Exceeded { get; private set; }

        public void Dispose() { depths[name]--; }
    }
}

namespace Sitecore.Globalization
{
    public class Language
    {
        private Language(string name) { Name = name; }

        public string Name { get; private set; }

        public CultureInfo CultureInfo { get { return new CultureInfo(Name); } }

        public static Language Parse(string name) { return new Language(name); }

        public static CultureInfo CreateSpecificCulture(string name) { return CultureInfo.CreateSpecificCulture(name); }

        public static string GetDisplayName(CultureInfo culture) { return culture.DisplayName; }

        public override string ToString() { return Name; }

        public override bool Equals(object obj) { return obj is Language && string.Equals(((Language)obj).Name, Name, StringComparison.OrdinalIgnoreCase); }

        public override int GetHashCode() { return Name.ToLowerInvariant().GetHashCode(); }
    }

    public static class LanguageService
    {
        public static string GetIcon(Language language, Database database)
        {
            return "Flags/16x16/flag_" + language.Name + ".png";
        }
    }

    /// <summary>The stand-in has no dictionary, so texts stay as written.</summary>
    public static class Translate
    {
        public static string Text(string text) { return text; }

        public static string Text(string text, params object[] parameters) { return string.Format(text, parameters); }
    }
}

namespace Sitecore.Caching
{
    public class Cache
    {
        private readonly Dictionary<ID, string> values = new Dictionary<ID, string>();
        private readonly long maxSize;
        private long size;

        public Cache(long maxSize) { this.maxSize = maxSize; }

        /// <summary>Adds a value; a cache past its size is emptied first.</summary>
        public void Add(ID key, string value)
        {
            Remove(key);
            if (size + value.Length * 2 > maxSize) Clear();
            values[key] = value;
            size += value.Length * 2;
        }

        public void Remove(ID key)
        {
            string old;
            if (values.TryGetValue(key, out old)) size -= old.Length * 2;
            values.Remove(key);
        }

        public object GetValue(ID key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        public void Clear()
        {
            values.Clear();
            size = 0;
        }
    }

    public abstract class CustomCache
    {
        protected CustomCache(string name, long maxSize)
        {
            Name = name;
            InnerCache = new Cache(maxSize);
            CacheManager.Caches.Add(this);
        }

        public string Name { get; private set; }

        protected Cache InnerCache { get; private set; }

        public void Clear() { InnerCache.Clear(); }
    }

    public static class CacheManager
    {
        internal static List<CustomCache> Caches { get; } = new List<CustomCache>();

        public static void ClearAllCaches()
        {
            foreach (var cache in Caches) cache.Clear();
        }
    }
}

namespace Sitecore.Collections
{
    public class StringList : List<string>
    {
    }
}

namespace Sitecore.IO
{
    public static class FileUtil
    {
        public static string GetParentPath(string path)
        {
            int i = path.TrimEnd('/').LastIndexOf('/');
            return i <= 0 ? string.Empty : path.Substring(0, i);
        }

        public static string GetFileName(string path) { return path.Substring(path.LastIndexOf('/') + 1); }
    }
}

namespace Sitecore.Text
{
    /// <summary>A list of strings kept as one string separated by '|'.</summary>
    public class ListString : IEnumerable<string>
    {
        private readonly List<string> items = new List<string>();

        public ListString() { }

        public ListString(string value)
        {
            if (!string.IsNullOrEmpty(value)) items.AddRange(value.Split('|'));
        }

        public int Count { get { return items.Count; } }

        public string this[int index] { get { return items[index]; } }

        public void Add(string value) { items.Add(value); }

        public bool Contains(string value) { return items.Contains(value); }

        public string[] ToArray() { return items.ToArray(); }

        public override string ToString() { return string.Join("|", items); }

        public IEnumerator<string> GetEnumerator() { return items.GetEnumerator(); }

        IEnumerator IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public class UrlString
    {
        private readonly string path;
        private readonly System.Collections.Specialized.NameValueCollection parameters;

        public UrlString() : this(string.Empty) { }

        public UrlString(string url)
        {
            url = url ?? string.Empty;
            int i = url.IndexOf('?');
            path = i < 0 ? (url.Contains("=") ? string.Empty : url) : url.Substring(0, i);
            parameters = System.Web.HttpUtility.ParseQueryString(i < 0 ? (url.Contains("=") ? url : string.Empty) : url.Substring(i + 1));
        }

        public string this[string key] { get { return parameters[key]; } }

        public void Add(string key, string value) { parameters[key] = value; }

        public void Append(string key, string value) { parameters[key] = value; }

        public override string ToString()
        {
            string query = string.Join("&", parameters.AllKeys.Select(k => k + "=" + System.Web.HttpUtility.UrlEncode(parameters[k])));
            return path.Length == 0 ? query : query.Length == 0 ? path : path + "?" + query;
        }
    }
}

namespace Sitecore.StringExtensions
{
    public static class StringExtensions
    {
        public static string FormatWith(this string format, params object[] args) { return string.Format(format, args); }
    }
}

namespace Sitecore.Security.Accounts
{
    public class User
    {
        private readonly string[] roles;

        public User(string name, bool isAdministrator, params string[] roles)
        {
            Name = name;
            IsAdministrator = isAdministrator;
            this.roles = roles;
        }

        public string Name { get; private set; }

        public bool IsAdministrator { get; private set; }

        public UserProfile Profile { get; } = new UserProfile();

        public bool IsInRole(string role) { return roles.Contains(role, StringComparer.OrdinalIgnoreCase); }
    }

    public class UserProfile
    {
        public CultureInfo Culture { get; set; } = CultureInfo.GetCultureInfo("en-US");
    }
}

namespace Sitecore.SecurityModel
{
    public enum SecurityCheck
    {
        Enable,
        Disable
    }

    /// <summary>A scope in which security is not checked; the stand-in grants all rights anyway.</summary>
    public class SecurityDisabler : IDisposable
    {
        [ThreadStatic] private static int depth;

        public SecurityDisabler() { depth++; }

        public static bool IsActive { get { return depth > 0; } }

        public void Dispose() { depth--; }
    }
}

namespace Sitecore.Xml
{
    public static class XmlUtil
    {
        public static string GetAttribute(string name, XmlNode node)
        {
            var attribute = node.Attributes[name];
            return attribute == null ? string.Empty : attribute.Value;
        }
    }
}

namespace Sitecore.Reflection
{
    public static class ReflectionUtil
    {
        /// <summary>Calls the named method that takes the given number of parameters.</summary>
        public static object CallMethod(object obj, string methodName, bool includeNonPublic, bool includeInherited, params object[] parameters)
        {
            var flags = BindingFlags.Instance | BindingFlags.Public | (includeNonPublic ? BindingFlags.NonPublic : 0) | (includeInherited ? 0 : BindingFlags.DeclaredOnly);
            MethodInfo method = obj.GetType().GetMethods(flags).FirstOrDefault(m => m.Name == methodName && m.GetParameters().Length == parameters.Length);
            if (method == null) return null;
            try
            {
                return method.Invoke(obj, parameters);
            }
            catch (TargetInvocationException e)
            {
                throw e.InnerException;
            }
        }
    }
}

namespace Sitecore.Resources
{
    public class ImageBuilder
    {
        public string Src { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string Alt { get; set; }

        public override string ToString()
        {
            return "<img src=\"/sitecore/shell/themes/standard/" + Src + "\" width=\"" + Width + "\" height=\"" + Height + "\" alt=\"" + System.Web.HttpUtility.HtmlAttributeEncode(Alt) + "\" border=\"0\" />";
        }
    }
}
