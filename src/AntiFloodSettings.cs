/*
 * Loads anti-flood settings from AntiFlood.json at the application root, caches them in the
 * ASP.NET runtime cache tied to that file, and answers per-request questions from them. Get
 * deserializes the file, copies the default throttle's UrlKey into rules that lack one, and falls
 * back to a disabled instance when the file is absent. Each settings instance then builds its
 * white-IP set, white-URL regexes and black-URL rules on first use and reuses them on later calls,
 * with a static lock guarding the building. IsBlackUrl returns the first ThrottleUrl whose Lookup
 * regex matches the URL and whose post conditions accept the form, trying configured rules before
 * the default. ThrottleUrl also derives a request key from a URL string and renders selected form
 * values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Web.Hosting;
using ActionBase.Shared.Web.Common.Helpers;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Collections.Specialized;

namespace AntiFloodSettings
{
    public class AntiFloodModuleSettings
    {

        private HashSet<string> wIPs = null;
        private List<Regex> wUrls = null;
        /// <summary>
        /// Each compiled Lookup regex is paired with its rule and kept in BlackUrls order, which
        /// decides which rule wins when several match.
        /// </summary>
        private List<KeyValuePair<Regex, ThrottleUrl>> bUrls = null;
        /// <summary>
        /// Stays null when DefaultThrottle is null, so in that case there is no fallback match.
        /// </summary>
        private Regex regexDefaultThrottle = null;
        public bool Enabled { get; set; }
        public bool EnableLogging { get; set; }
        public string LogPath { get; set; } = ".\\AFLog\\";
        public string BaseUrl { get; set; }
        public bool LogPost { get; set; }
        public ThrottleUrl DefaultThrottle { get; set; }
        public string[] WhiteIPs { get; set; }
        public string[] WhiteUrls { get; set; }
        public ThrottleUrl[] BlackUrls { get; set; }
        public bool IsWhiteIP(string ip)
        {
            // Built lazily from WhiteIPs on first use and published only when full; matching is
            // exact and case-sensitive.
            if (wIPs == null)
            {
                var ips = new HashSet<string>();
                foreach (var wip in WhiteIPs)
                {
                    ips.Add(wip);
                }
                wIPs = ips;
            }
            return wIPs.Contains(ip);
        }

        /// <summary>
        /// Compiles WhiteUrls once under the shared lock, case-insensitively, then returns true on
        /// the first pattern that matches anywhere in url, since IsMatch is unanchored unless the
        /// pattern anchors itself.
        /// </summary>
        public bool IsWhiteUrl(string url)
        {
            lock (locker)
            {
                if (wUrls == null)
                {
                    wUrls = new List<Regex>();
                    foreach (var wurl in WhiteUrls)
                    {
                        wUrls.Add(
                            new Regex(
                                wurl,
                                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant));
                    }
                }
            }
            foreach (var wurl in wUrls)
            {
                if (wurl.IsMatch(url)) return true;
            }
            return false;
        } 

        /// <summary>
        /// A rule applies only when both its URL pattern and its post conditions hold. If rules A
        /// and B both match the URL and both accept the form, A is returned because it comes first.
        /// </summary>
        public ThrottleUrl IsBlackUrl(string url, HttpContext context)
        {
            if (bUrls == null)
            {
                lock (locker)
                {
                    if (bUrls == null)
                    {
                        // The default regex and the full rule list are built before bUrls is set, so
                        // a caller that sees bUrls non-null has both.
                        if(DefaultThrottle != null)
                        {
                            regexDefaultThrottle = new Regex(DefaultThrottle.Lookup,
                                        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                        }

                        var rules = new List<KeyValuePair<Regex, ThrottleUrl>>();
                        foreach (var burl in BlackUrls)
                        {
                            rules.Add(
                                new KeyValuePair<Regex, ThrottleUrl>(
                                    new Regex(
                                        burl.Lookup,
                                        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant),
                                    burl));
                        }
                        bUrls = rules;
                    }
                }
            }

            lock (bUrls)
            {
                foreach (var burl in bUrls)
                {
                    var result = IsBlackUrl(url, context, burl.Key, burl.Value);
                    if (result != null)
                    {
                        return result;
                    }
                }
            }

            // The default rule is tried last, so it applies only when no configured rule returned
            // a result.
            if (regexDefaultThrottle != null)
            {
                return IsBlackUrl(url, context, regexDefaultThrottle, DefaultThrottle);
            }
            return null;
        }

        /// <summary>
        /// Reads the request's form collection only after the URL pattern has matched.
        /// </summary>
        private static ThrottleUrl IsBlackUrl(string url, HttpContext context, Regex regexTest, ThrottleUrl turl)
        {
            if (regexTest.IsMatch(url))
            {
                if (turl.IsBlackPost(context.Request.Form)) return turl;
            }
            return null;
        }

        /// <summary>
        /// Runs the synchronous Get on a thread-pool thread.
        /// </summary>
        public static async Task<AntiFloodModuleSettings> GetAsync(HttpServerUtility server)
        {
            return await Task.Run(() =>
            {
                return Get(server);
            });
        }
        private const string CACHE_KEY = "AntiFlood";
        /// <summary>
        /// Reads the cache first, then rechecks it under the lock so that only one caller reads and
        /// parses the file.
        /// </summary>
        public static AntiFloodModuleSettings Get(HttpServerUtility server)
        {
            var settings = HttpRuntime.Cache[CACHE_KEY] as AntiFloodModuleSettings;
            if (settings == null)
            {
                lock (locker)
                {
                    // The mapped path is used both to read the file and as the cache dependency.
                    var sPath = server.MapPath("~/AntiFlood.json");
                    settings = HttpRuntime.Cache[CACHE_KEY] as AntiFloodModuleSettings;
                    if (settings == null)
                    {
                        lock (locker)
                        {
                            if (File.Exists(sPath))
                            {
                                settings = JSONHelper.ToObject<AntiFloodModuleSettings>(File.ReadAllText(sPath));
                                var defTurl = settings.DefaultThrottle;
                                if (defTurl != null)
                                {
                                    if (string.IsNullOrEmpty(defTurl.UrlKey))
                                    {
                                        // GetKey joins named groups a and b. For "/page?x=1 POST
                                        // data", the first alternative gives a="/page" and b="POST
                                        // data", so the key is "/pagePOST data". For "/page?x=1",
                                        // the third alternative gives a="/page" and an empty b, so
                                        // the query string is dropped.
                                        defTurl.UrlKey = @"^(?<a>.*)(\?.*\s(?<b>POST.*$))|^(?<a>.*)(\s(?<b>POST.*$))|^(?<a>.*)(\?.*$)|^(?<a>.*)$";
                                    }
                                    // Rules inherit the UrlKey only when it is empty and a
                                    // DefaultThrottle exists.
                                    foreach (var turl in settings.BlackUrls)
                                    {
                                        if (string.IsNullOrEmpty(turl.UrlKey)) turl.UrlKey = defTurl.UrlKey;
                                    }
                                }
                            }
                            else
                            {
                                // A missing file yields a disabled instance, which is still cached
                                // with a dependency on the path.
                                settings = new AntiFloodModuleSettings() { Enabled = false };
                            }
                        }
                    }

                    // Cache.Add leaves any entry that is already present in place. The file
                    // dependency evicts the entry when AntiFlood.json changes, so the next Get
                    // reloads it.
                    HttpRuntime.Cache.Add(CACHE_KEY, settings, new CacheDependency(sPath),
                                              Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
                                              CacheItemPriority.AboveNormal, removeCallback);
                }
            }
            return settings;
        }

        private static void removeCallback(string key, object value, CacheItemRemovedReason reason)
        {
        }
        /// <summary>
        /// One static lock is shared by loading and by the first-use rule building in every
        /// instance.
        /// </summary>
        private static object locker = new object();
    }

    public class Throttle
    {
        public TimeSpan Time { get; set; }
        public int Count { get; set; }
    }

    public class ThrottleUrl
    {
        const string PARAM_DELIMITER = "&";
        const string VALUE_DELIMITER = "=";

        public string Lookup { get; set; }

        public string UrlKey { get; set; }

        protected Regex urlKeyRx = null;

        /// <summary>
        /// Concatenates, in group order, the values of every named group in the UrlKey match,
        /// skipping numeric-named groups such as group 0. Empty input or an empty UrlKey returns
        /// urlInfo unchanged, and a failed match yields an empty string.
        /// </summary>
        public String GetKey(string urlInfo)
        {
            if (string.IsNullOrEmpty(urlInfo) ||
                string.IsNullOrEmpty(UrlKey))
            {
                return urlInfo;
            }
            if (urlKeyRx == null)
            {
                // The regex is built once per instance on the first call. Singleline lets . cross
                // newlines, and IgnorePatternWhitespace ignores unescaped whitespace in the
                // pattern.
                urlKeyRx = new Regex(
                    UrlKey,
                    RegexOptions.Compiled | RegexOptions.Singleline | RegexOptions.IgnorePatternWhitespace
                    );
            }

            var match = urlKeyRx.Match(urlInfo);
            var key = string.Empty;
            foreach (Group item in match.Groups)
            {
                if (!string.IsNullOrEmpty(item.Name) &&
                    !int.TryParse(item.Name, out _))
                    key += item.Value;
            }

            if(string.IsNullOrEmpty(UrlKey))
            {
                return urlInfo;
            }
            return key;
        }

        public KeyValuePair<string, string>[] PostLookup { get; set; }
        /// <summary>
        /// A null or empty PostLookup accepts every form. A missing or empty posted field passes
        /// only when it equals the expected value by string comparison, so null and "" differ. A
        /// present field must match the value as a case-insensitive regex. With the entry {action,
        /// ^del}, action=Delete passes, while an absent action fails.
        /// </summary>
        public bool IsBlackPost(NameValueCollection post)
        {
            if (PostLookup == null || PostLookup.Length == 0)
            {
                return true;
            }
            foreach (var plookup in PostLookup)
            {
                var posted = post[plookup.Key];
                if(string.IsNullOrEmpty(posted))
                {
                    if(posted != plookup.Value)
                    {
                        return false;
                    }
                }
                else
                {
                    if (!Regex.IsMatch(posted, plookup.Value,
                            RegexOptions.IgnoreCase
                            | RegexOptions.CultureInvariant))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes each looked-up field as &amp;key=value in PostLookup order, leaving the value
        /// empty for missing fields. With keys a and b and only a=1 posted, the result is
        /// "&amp;a=1&amp;b=".
        /// </summary>
        public String GetPostValues(NameValueCollection post)
        {
            if (this.PostLookup == null) return string.Empty;
            var sb = new System.Text.StringBuilder(PostLookup.Length*4);
            foreach (var plookup in PostLookup)
            {
                sb.Append(PARAM_DELIMITER);
                sb.Append(plookup.Key);
                sb.Append(VALUE_DELIMITER);
                sb.Append(post[plookup.Key]);
            }
            return sb.ToString();
        }

        public Throttle Throttle { get; set; }
    }
}
