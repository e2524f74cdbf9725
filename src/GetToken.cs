/*
 * Refreshes the access token with the stored refresh token and puts the new tokens and their
 * expiry times into the shared Globals. It reads the client id and secret from the current user's
 * registry, sends them as HTTP Basic credentials and posts a form body. The token fields of
 * Globals are emptied before the call, so a failure before the reply is parsed leaves RefToken
 * empty, which Program and SaveResult check.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;

namespace GetShaamToken
{
    class GetToken
    {
        String TaxGovClientId;
        String TaxGovClientSecret;
        public Boolean GetTheToken(Globals glb)
        {
            
            RegistryKey reg_local = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            reg_local = reg_local.OpenSubKey("Software\\Norvarix\\SelneRex\\GetShaamToken", true);
            TaxGovClientId = reg_local.GetValue("UserId").ToString();
            TaxGovClientSecret = reg_local.GetValue("UserSecret").ToString();
            reg_local.Close();

            // Basic credentials are id:secret in ASCII, then Base64, as HTTP Basic authentication
            // defines.
            string encoded = Convert.ToBase64String(Encoding.ASCII.GetBytes(TaxGovClientId + ":" + TaxGovClientSecret));
            var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Post, glb.ShaamTokenEndpoint);
            request.Headers.Add("grant_type", "authorization_code");
            request.Headers.Add("method", "POST");
            request.Headers.Add("Authorization", "Basic " + encoded);
            request.Headers.Add("application", "x-www-form-urlencoded");
            request.Content = new  FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "mode", "cors"},
                    { "cache", "default" },
                    {"grant_type", "refresh_token"  },
                    {"method", "post"  },
                    {"headers", "tokenheader" },
                    {"refresh_token", glb.RefToken },
                    {"redirect_uri", glb.ShaamRedirectUrl },
                    { "scope", "scope" }
                });
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var responseBody = "";
            bool token_ok = false;
            // These fields are cleared only after the form body has already taken glb.RefToken;
            // clearing them earlier would send an empty refresh_token.
            glb.Token = "";
            glb.RefToken = "";
            glb.Expr = "";
            glb.RefExpr = "";
            var response = client.SendAsync(request);
            try
            {
                response.Wait();
            }
            catch (AggregateException)
            {
                // No reply came at all (network failure, DNS error or timeout).
                return false;
            }
            using (response)
            {

                if (response.Result.IsSuccessStatusCode)
                {
                    responseBody = response.Result.Content.ReadAsStringAsync().Result;
                };
            }
            // responseBody stays empty for a non-success status, and also for a success with an
            // empty body; both return false.
            if(responseBody != "")
            {
                try
                {
                    JObject d = JObject.Parse(responseBody);
                    glb.Token = (string)d["access_token"];
                    glb.RefToken = (string)d["refresh_token"];
                    // Expiry is stored as local time text: expires_in 3600 read at 14:00:00 gives
                    // a string ending 15:00:00, which Program parses back in the same format.
                    glb.Expr = DateTime.Now.AddSeconds((int)d["expires_in"]).ToString("dd/MM/yyyy HH:mm:ss");
                    glb.RefExpr = DateTime.Now.AddSeconds((int)d["refresh_token_expires_in"]).ToString("dd/MM/yyyy HH:mm:ss");
                    token_ok = true;
                }
                catch 
                {
                    // Bad JSON or a missing field lands here; fields already assigned above the
                    // failing line keep their new values.
                    token_ok = false;
                }
            }
            else
            {
                return false;
            }
            return token_ok;
        }
    }
}
