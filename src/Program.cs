/*
 * Runs one approval: loads Globals, refreshes the access token when it expires within a minute,
 * posts the invoice and saves the outcome. With no refresh token after that step it saves status
 * 999 and exits with -1; otherwise it exits with 99.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using Microsoft.Win32;

namespace GetShaamToken
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Globals glb = new Globals();
            string ApproveCode = "";
            string message = String.Empty;
            String code_shaam = "";
            // Expr is parsed in the dd/MM/yyyy HH:mm:ss format that GetToken writes it in.
            if ((DateTime.ParseExact(glb.Expr, "dd/MM/yyyy HH:mm:ss", null) - DateTime.Now).TotalMinutes < 1)
            {
                GetToken Get_The_Token = new GetToken();
                // Success is judged by glb.RefToken below rather than by the return value.
                Get_The_Token.GetTheToken(glb);
            }
            if (String.IsNullOrEmpty(glb.RefToken))
            {
                glb.SaveResult("999", "", "Can't get token, check auth code");
                Environment.Exit(-1);
            }
            ApproveInvoiceWithShaam approval = new ApproveInvoiceWithShaam();
            code_shaam = approval.GetShaamInvoiceId(glb, out ApproveCode, out message);
            glb.SaveResult(code_shaam, ApproveCode, message);

            Environment.Exit(99);
        }
    }
}
