/*
 * Exercises AntiFloodModuleSettings and ThrottleUrl directly, without hosting: white IP and URL
 * checks, picking a black URL rule by path and form, racing first calls, form-value patterns,
 * throttle keys and gathered post values. Rule builds a ThrottleUrl with at most one PostLookup
 * pair; Context gives a request with no form, while PostRequest gives one whose form carries the
 * given fields.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Xunit;

namespace AntiFloodSettings.Tests
{
    public class RequestTests
    {
        // A form POST, as the web server hands it to ASP.NET.
        private class PostRequest : SimpleWorkerRequest
        {
            private readonly byte[] body;

            /// <summary>
            /// Maps to virtual path "/", the temp folder as physical path, page "login" and an
            /// empty query string.
            /// </summary>
            public PostRequest(string form)
                : base("/", Path.GetTempPath(), "login", "", new StringWriter())
            {
                body = Encoding.UTF8.GetBytes(form);
            }

            public override string GetHttpVerbName()
            {
                return "POST";
            }

            /// <summary>
            /// The form content type and the body length let ASP.NET parse the body into
            /// Request.Form; other headers fall through to the base.
            /// </summary>
            public override string GetKnownRequestHeader(int index)
            {
                if (index == HeaderContentType) return "application/x-www-form-urlencoded";
                if (index == HeaderContentLength) return body.Length.ToString();
                return base.GetKnownRequestHeader(index);
            }

            public override byte[] GetPreloadedEntityBody()
            {
                return body;
            }

            public override bool IsEntireEntityBodyIsPreloaded()
            {
                return true;
            }
        }

        private static HttpContext Context()
        {
            return new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
        }

        /// <summary>
        /// A null postKey leaves PostLookup null, which the form-pattern test shows matches any
        /// form.
        /// </summary>
        private static ThrottleUrl Rule(string lookup, string postKey = null, string postValue = null)
        {
            return new ThrottleUrl
            {
                Lookup = lookup,
                PostLookup = postKey == null ? null : new[] { new KeyValuePair<string, string>(postKey, postValue) }
            };
        }

        [Fact]
        public void WhiteIPsMatchExactly()
        {
            var settings = new AntiFloodModuleSettings { WhiteIPs = new[] { "10.0.0.1" } };

            // Matching is whole-string: neither a longer address sharing the prefix nor a shorter
            // prefix counts.
            Assert.True(settings.IsWhiteIP("10.0.0.1"));
            Assert.False(settings.IsWhiteIP("10.0.0.10"));
            Assert.False(settings.IsWhiteIP("10.0.0"));
        }

        [Fact]
        public void WhiteUrlPatternsMatchAnywhereIgnoringCase()
        {
            var settings = new AntiFloodModuleSettings { WhiteUrls = new[] { "/static/" } };

            Assert.True(settings.IsWhiteUrl("/app/STATIC/site.css"));
            Assert.False(settings.IsWhiteUrl("/app/login"));
        }

        [Fact]
        public void TheFirstRuleWhoseUrlAndFormMatchWinsThenTheDefault()
        {
            var login = Rule("^/login", "user", "bob");
            var log = Rule("^/log");
            var settings = new AntiFloodModuleSettings
            {
                BlackUrls = new[] { login, log, Rule("^/login") },
                DefaultThrottle = Rule(".*")
            };

            // Form user=Bob meets the login rule's pattern bob; "/LOGIN" with no form skips login
            // and matches log, so the third rule is never reached; "/home" meets no rule and falls
            // back to the default .*.
            Assert.Same(login, settings.IsBlackUrl("/login", new HttpContext(new PostRequest("user=Bob&act=x"))));
            Assert.Same(log, settings.IsBlackUrl("/LOGIN", Context()));
            Assert.Same(settings.DefaultThrottle, settings.IsBlackUrl("/home", Context()));
        }

        [Fact]
        public void NoRuleMatchesWithoutADefault()
        {
            var settings = new AntiFloodModuleSettings { BlackUrls = new[] { Rule("^/login") } };

            Assert.Null(settings.IsBlackUrl("/home", Context()));
        }

        [Fact]
        public void ConcurrentFirstCallsSeeTheWholeLists()
        {
            var misses = 0;
            // Fresh settings each round make every thread's call a first call, and the long lists
            // give that first call enough work for the 8 threads to overlap.
            for (var round = 0; round < 50; round++)
            {
                var settings = new AntiFloodModuleSettings
                {
                    WhiteIPs = Enumerable.Range(0, 2000).Select(i => "10.0." + i).ToArray(),
                    BlackUrls = Enumerable.Range(0, 100).Select(i => Rule("^/r" + i + "$")).ToArray(),
                    DefaultThrottle = Rule("(a|b)+.*x.*y.*z" + round)
                };
                var threads = Enumerable.Range(0, 8).Select(t => new Thread(() =>
                {
                    // The sought IP is the last of the 2000, and misses is shared by the threads,
                    // hence Interlocked.
                    if (!settings.IsWhiteIP("10.0.1999")) Interlocked.Increment(ref misses);
                    // "abxyz" plus the round meets no anchored ^/rN$ rule, so only the default can
                    // match: (a|b)+ takes ab, then x, y and z plus the round number.
                    if (settings.IsBlackUrl("abxyz" + round, Context()) == null) Interlocked.Increment(ref misses);
                })).ToArray();
                foreach (var thread in threads) thread.Start();
                foreach (var thread in threads) thread.Join();
            }
            Assert.Equal(0, misses);
        }

        [Fact]
        public void PostLookupValuesArePatternsThatIgnoreCase()
        {
            var form = new NameValueCollection { { "user", "BOB" } };

            // The form holds user=BOB: with no PostLookup any form matches, ^bob$ matches ignoring
            // case, ^bobby$ does not, and a key missing from the form fails.
            Assert.True(Rule("x").IsBlackPost(form));
            Assert.True(Rule("x", "user", "^bob$").IsBlackPost(form));
            Assert.False(Rule("x", "user", "^bobby$").IsBlackPost(form));
            Assert.False(Rule("x", "act", "login").IsBlackPost(form));
        }

        [Fact]
        public void KeysAreTheNamedGroupsOrTheWholeText()
        {
            var rule = new ThrottleUrl { UrlKey = @"^(?<path>/\w+)(/\d+)?(?<verb>\sPOST)?" };

            // Named groups join in order: path takes /item, the unnamed /42 is dropped and verb
            // takes " POST", giving "/item POST"; without a UrlKey the whole text is the key.
            Assert.Equal("/item POST", rule.GetKey("/item/42 POST a=1"));
            Assert.Equal("/item/42 POST a=1", new ThrottleUrl().GetKey("/item/42 POST a=1"));
        }

        [Fact]
        public void PostValuesFollowThePostLookupOrder()
        {
            var rule = new ThrottleUrl
            {
                PostLookup = new[]
                {
                    new KeyValuePair<string, string>("user", ""),
                    new KeyValuePair<string, string>("act", ""),
                    new KeyValuePair<string, string>("code", "")
                }
            };

            // Pairs come out in PostLookup order, not form order, each as &key=value, and code,
            // absent from the form, gives an empty value.
            Assert.Equal("&user=bob&act=login&code=", rule.GetPostValues(new NameValueCollection { { "act", "login" }, { "user", "bob" } }));
        }
    }
}
