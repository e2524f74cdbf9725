using System;
using System.Net.Http;
using System.Text;
using System.Net;
using Newtonsoft.Json;

namespace GetShaamToken
{
    /// <summary>
    /// Posts the invoice JSON built by Globals to the approval endpoint, using the access and
    /// refresh tokens held in Globals.
    /// </summary>
    class ApproveInvoiceWithShaam
    {

        /// <summary>
        /// Returns a status string: the response Message, an HTTP status name, or the reason no
        /// reply came. ApproveCode is empty unless a confirmation number of three or more
        /// characters came back.
        /// </summary>
        public String GetShaamInvoiceId(Globals glb,out string ApproveCode,out string message)
        {
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, glb.ApproveEndpoint);
            request.Headers.Add("Authorization", "Bearer "+ glb.Token);
            request.Headers.Add("Accept", "application/json");
            request.Headers.Add("method", "POST");
            request.Headers.Add("application", "x-www-form-urlencoded");
            request.Headers.Add("refresh_token", glb.RefToken);
            request.Content = new StringContent(glb.Inv_json, Encoding.UTF8, "application/json");
            // These defaults mark the no-response case; the checks after the using block test for
            // the exact text "Bad request".
            ApproveCode = "";
            message = "Bad request";
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var response = client.SendAsync(request);
            try
            {
                response.Wait();
            }
            catch (AggregateException e)
            {
                // No reply came at all (network failure, DNS error or timeout): the reason takes
                // the place of the status name.
                request.Dispose();
                client.Dispose();
                message = message + " Error - " + e.GetBaseException().Message;
                return e.GetBaseException().Message;
            }
            string responseBody = "";
            string status = "Ok";
            using (response)
            {
                if (response.Result.IsSuccessStatusCode)
                {   
                    // Blocks on the async call, so this runs synchronously on the calling thread.
                    responseBody = response.Result.Content.ReadAsStringAsync().Result;
                    try
                    {
                        Resp resp = JsonConvert.DeserializeObject<Resp>(responseBody);
                        ApproveCode = resp.Confirmation_Number.ToString();
                        // A confirmation number shorter than three characters is treated as a
                        // rejection, and the error texts are pulled out of Message.
                        if (ApproveCode.Length<3)
                        {
                            ApproveCode = "";
                            message = "";
                            status = resp.Message.ToString();
                            // Each piece after the first "errors" is expected to hold one error.
                            // The text after "message" and before the next quote and comma is taken.
                            string[] errs = resp.Message.ToString().Split(new string[] { "errors" }, StringSplitOptions.None);
                            for (int x = 1; x < errs.Length; x++)
                            {

                                // The 10 skips the word "message" (7 characters) plus three more
                                // characters before the value starts. If "message" is absent,
                                // IndexOf gives -1, so text_start becomes 9.
                                int text_start = errs[x].IndexOf("message") + 10;
                                int text_end = errs[x].IndexOf("\",", text_start) + 1;
                                // text_end is the comma after the closing quote, so a comma inside
                                // the text is kept; the extra -1 drops that quote. If none follows,
                                // text_end is 0 and Substring throws, which lands in the catch below.
                                message = message + errs[x].Substring(text_start, text_end - text_start - 1) + "\r\n";
                            }
                        }else
                        {
                            message = resp.Message.ToString();
                            status = resp.Message.ToString();
                        }
                    }
                    catch
                    {
                        // Any parse or extraction failure reports the raw body as the message and
                        // the HTTP status name as the status.
                        message = response.Result.Content.ReadAsStringAsync().Result;
                        status = response.Result.StatusCode.ToString();
                    }
                };
            }
            // Still "Bad request" only when the response was not a success code, so the status
            // name replaces "Ok".
            if (message == "Bad request")
            {
                status = response.Result.StatusCode.ToString();
            }
            if (message == "Bad request")
            {
                message = message + " Error - " + response.Result.StatusCode.ToString();
            }
            response.Result.Dispose();
            request.Dispose();
            client.Dispose();
            return status;
        }
    }
}
