// Stand-in for the tax authority's token endpoint (a sign-in service) and invoice approval endpoint,
// which cannot be reached from here. It is not the real service: it keeps its tokens in memory,
// checks a few rules of the invoice and answers the way GetToken and ApproveInvoiceWithShaam read.
// Start: mono ShaamStandIn.exe <port> <client id> <client secret> <first refresh token>
// It serves http://127.0.0.1:<port>/token and http://127.0.0.1:<port>/approve until stopped.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GetShaamToken.Stubs
{
    public class ShaamStandIn
    {
        const int AccessTokenSeconds = 3600;
        const int RefreshTokenSeconds = 90 * 24 * 3600;
        readonly HttpListener listener = new HttpListener();
        readonly string basicCredentials;
        readonly HashSet<string> refreshTokens = new HashSet<string>();
        readonly Dictionary<string, DateTime> accessTokens = new Dictionary<string, DateTime>();
        long confirmationNumber = 100000000;

        public ShaamStandIn(int port, string clientId, string clientSecret, string refreshToken)
        {
            basicCredentials = Convert.ToBase64String(Encoding.ASCII.GetBytes(clientId + ":" + clientSecret));
            refreshTokens.Add(refreshToken);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        static void Main(string[] args)
        {
            var server = new ShaamStandIn(int.Parse(args[0]), args[1], args[2], args[3]);
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:" + args[0] + "/ (token, approve)");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            listener.Close();
        }

        void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                HttpStatusCode status;
                string reply;
                if (context.Request.Url.AbsolutePath == "/token")
                    status = IssueTokens(context.Request.Headers["Authorization"], body, out reply);
                else if (context.Request.Url.AbsolutePath == "/approve")
                    status = Approve(context.Request.Headers["Authorization"], body, out reply);
                else
                    status = Answer(HttpStatusCode.NotFound, out reply, "");
                byte[] bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = (int)status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        static HttpStatusCode Answer(HttpStatusCode status, out string reply, string text)
        {
            reply = text;
            return status;
        }

        HttpStatusCode IssueTokens(string authorization, string body, out string reply)
        {
            if (authorization != "Basic " + basicCredentials)
                return Answer(HttpStatusCode.Unauthorized, out reply, "{\"error\":\"invalid_client\"}");
            var form = HttpUtility.ParseQueryString(body);
            if (form["grant_type"] != "refresh_token" || !refreshTokens.Remove(form["refresh_token"] ?? ""))
                return Answer(HttpStatusCode.BadRequest, out reply, "{\"error\":\"invalid_grant\"}");
            string accessToken = Guid.NewGuid().ToString("N");
            string refreshToken = Guid.NewGuid().ToString("N");
            accessTokens[accessToken] = DateTime.UtcNow.AddSeconds(AccessTokenSeconds);
            refreshTokens.Add(refreshToken);
            return Answer(HttpStatusCode.OK, out reply, JsonConvert.SerializeObject(new
            {
                access_token = accessToken,
                refresh_token = refreshToken,
                expires_in = AccessTokenSeconds,
                refresh_token_expires_in = RefreshTokenSeconds
            }));
        }

        HttpStatusCode Approve(string authorization, string body, out string reply)
        {
            DateTime expires;
            string token = (authorization ?? "").StartsWith("Bearer ") ? authorization.Substring(7) : "";
            if (!accessTokens.TryGetValue(token, out expires) || expires < DateTime.UtcNow)
                return Answer(HttpStatusCode.Unauthorized, out reply, "{\"error\":\"invalid_token\"}");
            JObject invoice;
            try { invoice = JObject.Parse(body); }
            catch (JsonException) { return Answer(HttpStatusCode.BadRequest, out reply, "{\"error\":\"invalid_json\"}"); }

            var errors = new List<object>();
            if (String.IsNullOrWhiteSpace((string)invoice["Customer_Name"]))
                errors.Add(Error("Customer_Name", "Customer name is missing"));
            foreach (string field in new[] { "Vat_Number", "Customer_VAT_Number" })
                if (((string)invoice[field] ?? "").Length != 9)
                    errors.Add(Error(field, field + " must have nine digits"));
            if ((decimal?)invoice["Payment_Amount_Including_VAT"] != (decimal?)invoice["Payment_Amount"] + (decimal?)invoice["VAT_Amount"])
                errors.Add(Error("Payment_Amount_Including_VAT", "Amount including VAT is wrong, it must be the payment amount plus VAT"));
            if (errors.Count > 0)
                return Answer(HttpStatusCode.OK, out reply, JsonConvert.SerializeObject(new
                {
                    Status = 0,
                    Message = JsonConvert.SerializeObject(errors),
                    Confirmation_Number = 0
                }));
            confirmationNumber++;
            return Answer(HttpStatusCode.OK, out reply, JsonConvert.SerializeObject(new
            {
                Status = 1,
                Message = "OK",
                Confirmation_Number = confirmationNumber
            }));
        }

        static object Error(string field, string message)
        {
            return new { errors = new { message = message, field = field } };
        }
    }
}
