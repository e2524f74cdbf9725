/*
 * Runs the built GetShaamToken.exe end to end against a local ShaamStandIn server and checks what
 * it writes back into its Mono registry key. xUnit creates a new ProgramTests for every test, so
 * each test gets its own port, a fresh server that knows only client demo-client/demo-secret and
 * refresh token first-refresh-token, and its own HOME holding a copy of values.xml. Tests change
 * the key with SetKey or SetLiveToken, start the program through Run, then read the key back with
 * Key. Dispose stops the server and removes that HOME.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using GetShaamToken.Stubs;
using Xunit;

namespace GetShaamToken.Tests
{
    // Each test runs the built GetShaamToken.exe under mono as its caller does: the key in a
    // throwaway HOME's Mono registry, the endpoints on a stand-in at a free loopback port.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The date layout the tests write into and parse from the Expiered and Ref_Expiered
        /// values, always read with the invariant culture.
        /// </summary>
        const string DateFormat = "dd/MM/yyyy HH:mm:ss";
        static readonly string BaseDir = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A new folder name per test instance, so concurrent or leftover runs never share a
        /// registry key.
        /// </summary>
        readonly string home = Path.Combine(Path.GetTempPath(), "getshaamtoken-" + Guid.NewGuid().ToString("N"));
        readonly string keyFile;
        readonly ShaamStandIn standIn;

        public ProgramTests()
        {
            int port = FreePort();
            standIn = new ShaamStandIn(port, "demo-client", "demo-secret", "first-refresh-token");
            standIn.Start();
            // Mono keeps the CurrentUser registry under $HOME/.mono/registry, one values.xml per
            // key, so pointing HOME here makes the program read and write this file.
            keyFile = Path.Combine(home, ".mono/registry/CurrentUser/software/norvarix/selnerex/getshaamtoken/values.xml");
            Directory.CreateDirectory(Path.GetDirectoryName(keyFile));
            XDocument key = XDocument.Load(Path.Combine(BaseDir, "values.xml"));
            foreach (XElement value in key.Root.Elements("value"))
                value.Value = value.Value.Replace("127.0.0.1:8089/", "127.0.0.1:" + port + "/");
            key.Save(keyFile);
        }

        public void Dispose()
        {
            standIn.Stop();
            Directory.Delete(home, true);
        }

        /// <summary>
        /// Binding to port 0 lets the OS choose an unused loopback port, which is read back and
        /// released for the server or, in the unreachable-endpoint test, left with nobody
        /// listening.
        /// </summary>
        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // XmlTextReader keeps "\r\n" inside values as Mono wrote them.
        Dictionary<string, string> Key()
        {
            using (var reader = new XmlTextReader(keyFile))
                return XDocument.Load(reader).Root.Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
        }

        /// <summary>
        /// Single throws when the name is absent or appears twice, so a mistyped value name fails
        /// the test at once.
        /// </summary>
        void SetKey(string name, string value)
        {
            XDocument key = XDocument.Load(keyFile);
            key.Root.Elements("value").Single(v => (string)v.Attribute("name") == name).Value = value;
            key.Save(keyFile);
        }

        /// <summary>
        /// An expiry one hour ahead makes the program treat the given token as live and send it
        /// without asking for a new one.
        /// </summary>
        void SetLiveToken(string accessToken)
        {
            SetKey("Access_token", accessToken);
            SetKey("Expiered", DateTime.Now.AddHours(1).ToString(DateFormat, CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// LANG and LC_ALL set the culture the program runs under; "C" is the default, and the
        /// month-first test passes en_US to check date handling.
        /// </summary>
        int Run(string lang = "C")
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(BaseDir, "GetShaamToken.exe") + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["HOME"] = home;
            start.EnvironmentVariables["LANG"] = lang;
            start.EnvironmentVariables["LC_ALL"] = lang;
            using (Process program = Process.Start(start))
            {
                Assert.True(program.WaitForExit(60000), "GetShaamToken.exe did not end");
                return program.ExitCode;
            }
        }

        [Fact]
        public void ApprovesInvoiceWithLiveTokenAndDoesNotRefreshIt()
        {
            // The first run may refresh the tokens; the second must reuse what the first saved.
            Assert.Equal(99, Run());
            var first = Key();

            Assert.Equal(99, Run());
            var key = Key();
            // The server's confirmation counter starts at 100000000, so the runs get 100000001 and
            // 100000002, both nine digits and different.
            Assert.Matches("^[0-9]{9}$", key["HeshToken"]);
            Assert.NotEqual(first["HeshToken"], key["HeshToken"]);
            Assert.Equal("OK", key["Message"]);
            Assert.Equal("OK", key["HeshTokenCode"]);
            foreach (string name in new[] { "Access_token", "Refresh_token", "Expiered", "Ref_Expiered" })
                Assert.Equal(first[name], key[name]);
        }

        [Fact]
        public void RefreshesExpiredTokenPairUnderMonthFirstCultureThenApproves()
        {
            // A past expiry forces a refresh; day 13 cannot be read as a month, so a month-first
            // parse of this value would fail.
            SetKey("Expiered", "13/01/2020 00:00:00");

            Assert.Equal(99, Run("en_US.UTF-8"));
            var key = Key();
            Assert.NotEqual("", key["Access_token"]);
            Assert.NotEqual("first-refresh-token", key["Refresh_token"]);
            Assert.NotEqual("", key["Refresh_token"]);
            DateTime expires = DateTime.ParseExact(key["Expiered"], DateFormat, CultureInfo.InvariantCulture);
            // The server grants 3600 seconds, so the saved expiry should land about 60 minutes
            // ahead; the lower bound leaves slack for the run time.
            Assert.InRange(expires, DateTime.Now.AddMinutes(55), DateTime.Now.AddMinutes(61));
            DateTime refreshExpires = DateTime.ParseExact(key["Ref_Expiered"], DateFormat, CultureInfo.InvariantCulture);
            Assert.InRange(refreshExpires, DateTime.Now.AddDays(89), DateTime.Now.AddDays(91));
            Assert.Matches("^[0-9]{9}$", key["HeshToken"]);
            Assert.Equal("OK", key["HeshTokenCode"]);
        }

        [Fact]
        public void WrongClientSecretReportsCode999AndKeepsStoredTokens()
        {
            var stored = Key();
            SetKey("UserSecret", "wrong-secret");

            // With wrong credentials the server answers 401 invalid_client, and in these tests
            // that token failure is the case that ends with exit code 255.
            Assert.Equal(255, Run());
            var key = Key();
            Assert.Equal("999", key["HeshTokenCode"]);
            Assert.Equal("Can't get token, check auth code", key["Message"]);
            Assert.Equal("", key["HeshToken"]);
            foreach (string name in new[] { "Access_token", "Refresh_token", "Expiered", "Ref_Expiered" })
                Assert.Equal(stored[name], key[name]);
        }

        [Fact]
        public void UnreachableEndpointsAreReportedAndNewTokensSaved()
        {
            // Nothing listens on this port, so any call to it fails to connect.
            string closed = "http://127.0.0.1:" + FreePort() + "/";
            string tokenEndpoint = Key()["TokenEndPoint"];
            SetKey("TokenEndPoint", closed + "token");

            Assert.Equal(255, Run());
            var key = Key();
            Assert.Equal("999", key["HeshTokenCode"]);
            Assert.Equal("first-refresh-token", key["Refresh_token"]);

            SetKey("TokenEndPoint", tokenEndpoint);
            SetKey("ApprovalEndPoing", closed + "approve");
            Assert.Equal(99, Run());
            key = Key();
            Assert.Equal("", key["HeshToken"]);
            // The second run gets new tokens before the approval call fails, which is why the
            // refresh token below has changed even though no invoice was approved.
            Assert.Equal("Bad request Error - " + key["HeshTokenCode"], key["Message"]);
            Assert.NotEqual("first-refresh-token", key["Refresh_token"]);
        }

        [Fact]
        public void RejectedInvoiceGivesEachErrorOnItsOwnLine()
        {
            // An empty name and a total that does not match amount plus VAT trip two of the
            // server's checks, the customer name rule and the VAT total rule, in that order.
            SetKey("CustName", "");
            SetKey("AmountWithVat", "1000.00");

            Assert.Equal(99, Run());
            var key = Key();
            Assert.Equal("", key["HeshToken"]);
            // Each error message is followed by "\r\n" in the order the server listed them, while
            // HeshTokenCode keeps the server's raw error array.
            Assert.Equal("Customer name is missing\r\nAmount including VAT is wrong, it must be the payment amount plus VAT\r\n", key["Message"]);
            Assert.StartsWith("[{\"errors\":", key["HeshTokenCode"]);
        }

        [Fact]
        public void UnknownAccessTokenReportsTheHttpStatus()
        {
            // This token is live by date but unknown to the server, which answers 401
            // invalid_token.
            SetLiveToken("token-the-endpoint-never-issued");

            Assert.Equal(99, Run());
            var key = Key();
            Assert.Equal("", key["HeshToken"]);
            Assert.Equal("Unauthorized", key["HeshTokenCode"]);
            Assert.Equal("Bad request Error - Unauthorized", key["Message"]);
        }

        [Fact]
        public void UnreadableSuccessReplyIsReportedRaw()
        {
            int port = FreePort();
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            // This handler answers only the first request, with status 200 and an HTML body that
            // is not the expected JSON.
            listener.BeginGetContext(result =>
            {
                HttpListenerContext context = listener.EndGetContext(result);
                byte[] body = Encoding.UTF8.GetBytes("<html>maintenance</html>");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }, null);
            SetKey("ApprovalEndPoing", "http://127.0.0.1:" + port + "/approve");
            SetLiveToken("any-token");

            Assert.Equal(99, Run());
            listener.Close();
            var key = Key();
            Assert.Equal("", key["HeshToken"]);
            // The unreadable body is stored as the message while the code still reads OK.
            Assert.Equal("<html>maintenance</html>", key["Message"]);
            Assert.Equal("OK", key["HeshTokenCode"]);
        }
    }
}
