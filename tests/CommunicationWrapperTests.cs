/*
 * Exercises CommunicationWrapper against one ApiStandIn listener that the class fixture starts and
 * shares across the class. xUnit builds a new instance for each test, so the constructor saves and
 * deletes the environment variables below and Dispose restores them and removes
 * ServicesLinks.json. Each test sets only what it needs, sends a request through a wrapper, then
 * checks the answer or the headers the listener kept for that path. The listener keeps only the
 * last request per path, so tests use distinct paths.
 */
using Infrastructure.Common.Enums;
using Infrastructure.Common.Structs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

// The tests set process-wide environment variables and write ServicesLinks.json: none runs beside another
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wrapper.Tests
{
    public class CommunicationWrapperTests : IClassFixture<StandInFixture>, IDisposable
    {
        /// <summary>
        /// Every variable read by Keys, AzurePortal and Methods; one left off would keep its value
        /// from the machine or an earlier test, and MissingUrlThrowsArgumentException could then
        /// find a URL for SHD.
        /// </summary>
        static readonly string[] _variables = { "LordaliaDevelopmentPC", "SHDAPI", "PMS2WEBAPI", "LogsAPI", "ShortUrlAPI", "LordaliaAPI",
            "SHDApiKey", "PMS2WEBAPIKey", "LOGSAPIKEY", "LordaliaApiServiceKey", "SHORTURLAPIKEY" };
        /// <summary>
        /// ServicesLinksBesideTheAppComesBeforeTheEnvironment writes this file to override the
        /// environment; Dispose deletes it after each test.
        /// </summary>
        static readonly string _servicesLinks = AppDomain.CurrentDomain.BaseDirectory + "ServicesLinks.json";

        readonly StandInFixture _fixture;
        readonly Dictionary<string, string> _saved;

        public CommunicationWrapperTests(StandInFixture pFixture)
        {
            _fixture = pFixture;
            // Keeps each value as found, null for an unset one, so Dispose can put back the exact
            // prior state.
            _saved = _variables.ToDictionary(pName => pName, Environment.GetEnvironmentVariable);
            foreach (string _name in _variables)
            {
                // A null value deletes the variable, so reads see it as unset.
                Environment.SetEnvironmentVariable(_name, null);
            }
        }

        public void Dispose()
        {
            foreach (KeyValuePair<string, string> _variable in _saved)
            {
                // Restoring a saved null deletes the variable again, so ones unset before stay
                // unset.
                Environment.SetEnvironmentVariable(_variable.Key, _variable.Value);
            }
            File.Delete(_servicesLinks);
        }

        /// <summary>
        /// The listener keys headers by absolute path, which begins with "/", so "named/SHD" is
        /// looked up as "/named/SHD"; with no request at that path the indexer throws
        /// KeyNotFoundException and fails the test.
        /// </summary>
        private NameValueCollection Received(string pPath)
        {
            return _fixture.StandIn.Headers["/" + pPath];
        }

        /// <summary>
        /// Each row gives the service, its URL variable, its key variable and the header the key
        /// must travel in; only LOGS expects "ApiKey".
        /// </summary>
        [Theory]
        [InlineData(APIs.SHD, "SHDAPI", "SHDApiKey", "x-api-key")]
        [InlineData(APIs.PMS2WEB, "PMS2WEBAPI", "PMS2WEBAPIKey", "x-api-key")]
        [InlineData(APIs.LOGS, "LogsAPI", "LOGSAPIKEY", "ApiKey")]
        [InlineData(APIs.ShortUrlApi, "ShortUrlAPI", "SHORTURLAPIKEY", "x-api-key")]
        [InlineData(APIs.LORDALIA, "LordaliaAPI", "LordaliaApiServiceKey", "x-api-key")]
        public void NamedServiceIsFoundInTheEnvironmentAndSendsItsKeyHeader(APIs pApi, string pUrlVariable, string pKeyVariable, string pHeader)
        {
            Environment.SetEnvironmentVariable(pUrlVariable, _fixture.Url);
            // The enum name goes into the key, e.g. "key-SHD", so a header carrying another
            // service's key fails the check.
            Environment.SetEnvironmentVariable(pKeyVariable, "key-" + pApi);

            new CommunicationWrapper(pApi).Post<object>("named/" + pApi, new { });

            NameValueCollection _headers = Received("named/" + pApi);
            Assert.Equal("key-" + pApi, _headers[pHeader]);
            // Only LORDALIA is expected to send a session token; with no venue it is
            // "ServerToken-1", against "ServerToken42" and "ServerToken0" where a venue is passed
            // below.
            Assert.Equal(pApi == APIs.LORDALIA ? "ServerToken-1" : null, _headers["x-session-token"]);
            // StartsWith leaves room for a charset after the media type.
            Assert.StartsWith("application/json", _headers["Content-Type"]);
        }

        [Fact]
        public void DevelopmentPCUsesItsOwnTable()
        {
            // With the flag set the request is expected at the fixed localhost:7054, not at the
            // LordaliaAPI URL; that port must be free for the test to start.
            Environment.SetEnvironmentVariable("LordaliaDevelopmentPC", "true");
            Environment.SetEnvironmentVariable("LordaliaAPI", _fixture.Url);
            Stubs.ApiStandIn _local = new Stubs.ApiStandIn("http://localhost:7054/");
            _local.Start();
            try
            {
                new CommunicationWrapper(APIs.LORDALIA).Post<object>("development", new { });
                Assert.True(_local.Headers.ContainsKey("/development"));
            }
            finally
            {
                // Closing in finally frees port 7054 even when the assertion fails.
                _local.Stop();
            }
        }

        [Fact]
        public void ServicesLinksBesideTheAppComesBeforeTheEnvironment()
        {
            // Nothing listens on this port, so taking the environment's URL would make the post
            // fail instead of reaching the shared listener.
            Environment.SetEnvironmentVariable("PMS2WEBAPI", "http://localhost:" + StandInFixture.FreePort() + "/");
            File.WriteAllText(_servicesLinks, JsonConvert.SerializeObject(new ServicesConfig { PMS2WEBAPI = _fixture.Url }));

            new CommunicationWrapper(APIs.PMS2WEB).Post<object>("links", new { });

            Assert.True(_fixture.StandIn.Headers.ContainsKey("/links"));
        }

        [Fact]
        public void MissingUrlThrowsArgumentException()
        {
            // With every variable cleared and no links file there is no URL for SHD; the message
            // text is compared exactly.
            Assert.Equal("Connection string not set", Assert.Throws<ArgumentException>(() => new CommunicationWrapper(APIs.SHD)).Message);
            Assert.Throws<ArgumentException>(() => new CommunicationWrapper(APIs.LORDALIA, 3, true));
            // An explicit empty URL is rejected like a missing one.
            Assert.Throws<ArgumentException>(() => new CommunicationWrapper(APIs.LORDALIA, "", 3, true));
        }

        [Fact]
        public void VenueClientSendsTheVenueHeaders()
        {
            Environment.SetEnvironmentVariable("LordaliaAPI", _fixture.Url);
            Environment.SetEnvironmentVariable("LOGSAPIKEY", "logs-key");

            new CommunicationWrapper(APIs.LORDALIA, 42, true).Post<object>("venue/42", new { });

            NameValueCollection _headers = Received("venue/42");
            Assert.Equal("ServerToken42", _headers["x-session-token"]);
            Assert.Equal("42", _headers["x-VenueID"]);
            using (HMACSHA256 _hmac = new HMACSHA256(Encoding.UTF8.GetBytes("logs-key")))
            {
                // Recomputes what VenueToken.Create does for LOGS: HMAC-SHA256 over the UTF-8
                // bytes of "42" keyed with the UTF-8 bytes of "logs-key", as Base64.
                Assert.Equal(Convert.ToBase64String(_hmac.ComputeHash(Encoding.UTF8.GetBytes("42"))), _headers["x-venue-token"]);
            }
        }

        [Fact]
        public void VenueHeadersAreLeftOutWhereTheyCannotBeMade()
        {
            // LOGSAPIKEY stays unset, so VenueToken.Create returns null for the token.
            Environment.SetEnvironmentVariable("LordaliaAPI", _fixture.Url);

            new CommunicationWrapper(APIs.LORDALIA, 0, true).Post<object>("venue/0", new { });

            NameValueCollection _headers = Received("venue/0");
            Assert.Equal("ServerToken0", _headers["x-session-token"]);
            // Venue 0 is expected to send no x-VenueID, while the session token still carries the
            // 0.
            Assert.Null(_headers["x-VenueID"]);
            Assert.Null(_headers["x-venue-token"]);
        }

        [Fact]
        public void ClientAtAGivenUrlSendsTheVenueHeadersThere()
        {
            Environment.SetEnvironmentVariable("LOGSAPIKEY", "logs-key");

            // The URL is given directly, so no LordaliaAPI variable is needed; with the last
            // argument false no x-venue-token is expected although LOGSAPIKEY is set.
            new CommunicationWrapper(APIs.LORDALIA, _fixture.Url, 7, false).Post<object>("given/7", new { });

            NameValueCollection _headers = Received("given/7");
            Assert.Equal("7", _headers["x-VenueID"]);
            Assert.Null(_headers["x-venue-token"]);
        }

        [Fact]
        public void ClientForAnyUrlSendsTheCommonHeaders()
        {
            // Each dictionary entry is expected as a header beside the JSON content type.
            new CommunicationWrapper(_fixture.Url, new Dictionary<string, string> { { "Authorization", "Bearer abc" } }).Post<object>("any", new { });

            Assert.Equal("Bearer abc", Received("any")["Authorization"]);
            Assert.StartsWith("application/json", Received("any")["Content-Type"]);
        }

        [Fact]
        public async Task GetAnswersTheJsonAsT()
        {
            // Stores {"Covers":4} first, since the listener answers a GET only for a path already
            // posted and otherwise 404.
            new CommunicationWrapper(_fixture.Url).Post<object>("get", new { Covers = 4 });

            Assert.Equal(4, new CommunicationWrapper(_fixture.Url).Get<Dictionary<string, int>>("get")["Covers"]);
            Assert.Equal(4, (await new CommunicationWrapper(_fixture.Url).GetAsync<Dictionary<string, int>>("get"))["Covers"]);
        }

        [Fact]
        public async Task PostSendsTheObjectAsJson()
        {
            // The listener echoes each POST body, so the answer deserializes back to what was
            // sent.
            Assert.Equal(2, new CommunicationWrapper(_fixture.Url).Post<Dictionary<string, int>>("post/1", new { Covers = 2 }, 5000)["Covers"]);
            Assert.Equal(3, (await new CommunicationWrapper(_fixture.Url).PostAsync<Dictionary<string, int>>("post/2", new { Covers = 3 }))["Covers"]);

            // A wrapper used again sends only its newest body, and none with a GET
            CommunicationWrapper _wrapper = new CommunicationWrapper(_fixture.Url);
            _wrapper.Post<object>("post/3", new { Covers = 7 });
            // An echo of 8, not 7, shows the second post carried only its own object.
            Assert.Equal(8, _wrapper.Post<Dictionary<string, int>>("post/3", new { Covers = 8 })["Covers"]);
            Assert.Equal(8, _wrapper.Get<Dictionary<string, int>>("post/3")["Covers"]);
        }

        [Fact]
        public async Task PutSendsTheObjectAsJson()
        {
            Assert.Equal(5, new CommunicationWrapper(_fixture.Url).Put<Dictionary<string, int>>("put", new { Covers = 5 })["Covers"]);
            // PUT overwrites /put, so the second call echoes 6.
            Assert.Equal(6, (await new CommunicationWrapper(_fixture.Url).PutAsync<Dictionary<string, int>>("put", new { Covers = 6 }))["Covers"]);
        }

        [Fact]
        public async Task DeleteOfNoContentAnswersDefault()
        {
            new CommunicationWrapper(_fixture.Url).Post<object>("delete/1", new { Covers = 1 });
            // One item each for the sync and async deletes; the listener answers 204 with no body,
            // expected to give default(T), null here.
            new CommunicationWrapper(_fixture.Url).Post<object>("delete/2", new { Covers = 1 });

            Assert.Null(new CommunicationWrapper(_fixture.Url).Delete<Dictionary<string, int>>("delete/1"));
            Assert.Null(await new CommunicationWrapper(_fixture.Url).DeleteAsync<Dictionary<string, int>>("delete/2"));
            // Once deleted, the GET answers 404; Assert.Throws<Exception> passes only for exactly
            // System.Exception, not a derived type.
            Assert.Throws<Exception>(() => new CommunicationWrapper(_fixture.Url).Get<object>("delete/2"));
        }

        [Fact]
        public async Task ErrorAnswersThrowTheErrorJson()
        {
            // The message is expected as JSON: the server's error body under Exception, the status
            // name under Type and its number under Code, here NotFound and 404.
            JObject _notFound = JObject.Parse(Assert.Throws<Exception>(() => new CommunicationWrapper(_fixture.Url).Get<object>("missing")).Message);
            Assert.Equal("Nothing is kept at /missing", (string)_notFound["Exception"]["Message"]);
            Assert.Equal("NotFound", (string)_notFound["Type"]);
            Assert.Equal(404, (int)_notFound["Code"]);

            // No listener at this port, so no response comes, yet Type BadRequest and Code 400 are
            // expected.
            string _nowhere = "http://localhost:" + StandInFixture.FreePort() + "/";
            JObject _unreachable = JObject.Parse((await Assert.ThrowsAsync<Exception>(() => new CommunicationWrapper(_nowhere).PostAsync<object>("x", new { }))).Message);
            Assert.False(string.IsNullOrEmpty((string)_unreachable["Exception"]["Message"]));
            Assert.Equal("BadRequest", (string)_unreachable["Type"]);
            Assert.Equal(400, (int)_unreachable["Code"]);
        }

        [Fact]
        public void ApiConstructorsAcceptOnlyCertificatesWithNoPolicyErrors()
        {
            // The callback is process-wide; clearing it first makes the assertions see only what
            // the constructor installs.
            ServicePointManager.ServerCertificateValidationCallback = null;

            new CommunicationWrapper(APIs.SHD, _fixture.Url, 0, false);

            RemoteCertificateValidationCallback _callback = ServicePointManager.ServerCertificateValidationCallback;
            // Null certificate, chain and sender work only because the callback is expected to
            // read just the policy errors.
            Assert.True(_callback(null, null, null, SslPolicyErrors.None));
            Assert.False(_callback(null, null, null, SslPolicyErrors.RemoteCertificateNameMismatch));
            // Equality with Tls12 alone fails if other protocol flags are added.
            Assert.Equal(SecurityProtocolType.Tls12, ServicePointManager.SecurityProtocol);
        }
    }
}
