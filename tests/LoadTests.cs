/*
 * Checks that AntiFloodModuleSettings loads AntiFlood.json inside a real ASP.NET application
 * hosted over a fresh temporary site folder. StartSite builds the folder, copies the test
 * assemblies into its bin, writes the file and starts the application, returning a proxy to
 * SiteHelper inside it. SiteHelper loads the settings there and hands them back as JSON text,
 * which the static Get turns back into an object. Dispose deletes the folder after each test.
 */
using System;
using System.IO;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using Newtonsoft.Json;
using Xunit;

namespace AntiFloodSettings.Tests
{
    // Runs inside the ASP.NET application that ApplicationHost starts over a site folder.
    public class SiteHelper : MarshalByRefObject
    {
        /// <summary>
        /// Only a string crosses back to the test's domain; async picks GetAsync and blocks on its
        /// Result.
        /// </summary>
        public string Get(bool async)
        {
            // A context over a bare worker request is built only to reach its HttpServerUtility,
            // which both loaders take.
            var server = new HttpContext(new SimpleWorkerRequest("", "", new StringWriter())).Server;
            var settings = async ? AntiFloodModuleSettings.GetAsync(server).Result : AntiFloodModuleSettings.Get(server);
            return JsonConvert.SerializeObject(settings);
        }
    }

    public class LoadTests : IDisposable
    {
        const string Json = @"{
            ""Enabled"": true,
            ""BlackUrls"": [
                { ""Lookup"": ""^/login"", ""PostLookup"": [ { ""Key"": ""user"", ""Value"": ""bob"" } ],
                  ""Throttle"": { ""Time"": ""00:00:10"", ""Count"": 5 } },
                { ""Lookup"": ""^/api/"", ""UrlKey"": ""^(?<a>/api/\\w+)"" }
            ],
            ""DefaultThrottle"": { ""Lookup"": "".*"" }
        }";

        private readonly string siteDir = Path.Combine(Path.GetTempPath(), "antiflood-" + Guid.NewGuid().ToString("N"));

        // Starts an application over a new site folder; its domain loads assemblies from bin/ only.
        private SiteHelper StartSite(string json)
        {
            var binDir = Directory.CreateDirectory(Path.Combine(siteDir, "bin")).FullName;
            // The hosted domain resolves assemblies from bin only, so every DLL beside the tests
            // is copied, including the one holding SiteHelper.
            foreach (var dll in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                File.Copy(dll, Path.Combine(binDir, Path.GetFileName(dll)));
            }
            if (json != null)
            {
                File.WriteAllText(Path.Combine(siteDir, "AntiFlood.json"), json);
            }
            // SiteHelper derives from MarshalByRefObject, so the returned object is a proxy whose
            // calls run in the hosted application.
            return (SiteHelper)ApplicationHost.CreateApplicationHost(typeof(SiteHelper), "/", siteDir);
        }

        public void Dispose()
        {
            Directory.Delete(siteDir, true);
        }

        private static AntiFloodModuleSettings Get(SiteHelper site, bool async = false)
        {
            return JsonConvert.DeserializeObject<AntiFloodModuleSettings>(site.Get(async));
        }

        [Fact]
        public void GetReadsTheFileAndFillsInTheDefaultKeyPattern()
        {
            var settings = Get(StartSite(Json));

            Assert.True(settings.Enabled);
            var login = settings.BlackUrls[0];
            Assert.Equal("user", login.PostLookup[0].Key);
            Assert.Equal("bob", login.PostLookup[0].Value);
            Assert.Equal(TimeSpan.FromSeconds(10), login.Throttle.Time);
            Assert.Equal(5, login.Throttle.Count);
            // The default rule set no UrlKey, yet "/x?y=1 POST a=2" loses "?y=1 " up to and
            // including the space, giving "/xPOST a=2".
            Assert.Equal("/xPOST a=2", settings.DefaultThrottle.GetKey("/x?y=1 POST a=2"));
            Assert.Equal("/x", settings.DefaultThrottle.GetKey("/x?y=1"));
            // The login rule gave no UrlKey either, so it is expected to carry the same filled-in
            // pattern as the default.
            Assert.Equal(settings.DefaultThrottle.UrlKey, login.UrlKey);
            Assert.Equal(@"^(?<a>/api/\w+)", settings.BlackUrls[1].UrlKey);
        }

        [Fact]
        public void GetAsyncReturnsTheLoadedSettings()
        {
            Assert.True(Get(StartSite(Json), true).Enabled);
        }

        [Fact]
        public void GetWithoutAFileComesBackDisabled()
        {
            Assert.False(Get(StartSite(null)).Enabled);
        }

        [Fact]
        public void GetReloadsWhenTheFileChanges()
        {
            var site = StartSite(Json);
            Assert.True(Get(site).Enabled);

            File.WriteAllText(Path.Combine(siteDir, "AntiFlood.json"), @"{ ""Enabled"": false, ""BlackUrls"": [] }");
            // The reload may lag the write, so the test polls every 100 ms for up to 20 seconds
            // before the final check.
            var deadline = DateTime.UtcNow.AddSeconds(20);
            while (Get(site).Enabled && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(100);
            }
            Assert.False(Get(site).Enabled);
        }
    }
}
