/*
 * Loads every setting, the stored tokens and the invoice data from one current-user registry key,
 * and builds the invoice JSON that ApproveInvoiceWithShaam posts. The constructor does all the
 * reading at once and serializes the invoice at its end, so Inv_json holds only what the
 * constructor added. GetToken updates the token fields in place, and SaveResult writes the outcome
 * and those tokens back to the same key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace GetShaamToken
{
    class Globals
    {
       public Globals()
        {
            RegistryKey reg_local = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            // A missing key makes OpenSubKey return null, and a missing value makes GetValue
            // return null; either way the following ToString throws, so every name read here must
            // exist.
            reg_local = reg_local.OpenSubKey("Software\\Norvarix\\SelneRex\\GetShaamToken", true);
            TaxGovClientId = reg_local.GetValue("UserId").ToString();
            TaxGovClientSecret = reg_local.GetValue("UserSecret").ToString();
            ShaamTokenEndpoint = reg_local.GetValue("TokenEndPoint").ToString();
            TaxOpenAPIUrl = reg_local.GetValue("OpenApiUrl").ToString();
            ShaamRedirectUrl = reg_local.GetValue("redirectUrl").ToString();
            RefToken = reg_local.GetValue("Refresh_token").ToString(); 
            Token = reg_local.GetValue("Access_token").ToString();
            Expr = reg_local.GetValue("Expiered").ToString();
            RefExpr = reg_local.GetValue("Ref_Expiered").ToString();
            // Message is reset to Ok at the start of each run, before any call is made; SaveResult
            // overwrites it with the outcome.
            reg_local.SetValue("Message", "Ok");

            // Invoice Approval EndPoint
            ApproveEndpoint = reg_local.GetValue("ApprovalEndPoing").ToString();
            //Invoice data
            Invoice.Add("Invoice_ID", reg_local.GetValue("InvoiceId").ToString());
            // Convert.ToInt32 throws on non-numeric text or anything beyond Int32 range, e.g.
            // 3000000000 exceeds 2147483647.
            Invoice.Add("Invoice_Type", Convert.ToInt32(reg_local.GetValue("InvoiceType").ToString()));
            Invoice.Add("Vat_Number", Convert.ToInt32(reg_local.GetValue("VatNo").ToString()));
            Invoice.Add("Union_Vat_Number", Convert.ToInt32(reg_local.GetValue("UnionVat").ToString()));
            Invoice.Add("Invoice_Reference_Number", reg_local.GetValue("InvoiceNum").ToString());
            Invoice.Add("Customer_VAT_Number", Convert.ToInt32(reg_local.GetValue("CustOsek").ToString()));
            Invoice.Add("Customer_Name", reg_local.GetValue("CustName").ToString());
            Invoice.Add("Invoice_Date", reg_local.GetValue("InvoiceDate").ToString());
            Invoice.Add("Invoice_Issuance_Date", reg_local.GetValue("IsueDate").ToString());
            Invoice.Add("Branch_ID", "");
            Invoice.Add("Accounting_Software_Number", Convert.ToInt32(reg_local.GetValue("SoftwareNum").ToString()));
            Invoice.Add("Client_Software_Key", reg_local.GetValue("clientAcnt").ToString());
            // Convert.ToDecimal uses the current culture, so the stored decimal separator must
            // match it.
            Invoice.Add("Amount_Before_Discount", Convert.ToDecimal(reg_local.GetValue("BefDiscount").ToString()));
            Invoice.Add("Discount", Convert.ToDecimal(reg_local.GetValue("Discount").ToString()));
            Invoice.Add("Payment_Amount", Convert.ToDecimal(reg_local.GetValue("PayAmount").ToString()));
            Invoice.Add("VAT_Amount", Convert.ToDecimal(reg_local.GetValue("VatAmount").ToString()));
            Invoice.Add("Payment_Amount_Including_VAT", Convert.ToDecimal(reg_local.GetValue("AmountWithVat").ToString()));
            Invoice.Add("Invoice_Note", "");
            // Invoice action
            Invoice.Add("Action", 1);
            // Invoice Arrival Information - Vehicle
            Invoice.Add("Vehicle_License_Number", 1);
            Invoice.Add("Phone_Of_Driver", "0");
            // Arrival_Date reuses the IsueDate value rather than a separate registry value.
            Invoice.Add("Arrival_Date", reg_local.GetValue("IsueDate").ToString());
            Invoice.Add("Estimated_Arrival_Time", "");
            Invoice.Add("Transition_Location", 1);
            Invoice.Add("Delivery_Address", "");
            Invoice.Add("Additional information", 1);
            
            //Invoice item
            var lines = new List<Dictionary<string, object>>();
            // One item line is built, and each of its fields has a fixed value; nothing per line
            // is read from the registry.
            int lines_count=1;
            for (int i= 0;i<lines_count;i++) 
            {
                Dictionary<string, object> item = new Dictionary<string, object>();
                item.Add("Index", 1);
                item.Add("Catalog_ID", "");
                item.Add("Category", 1);
                item.Add("Description", "");
                item.Add("Measure_Unit_Description", "");
                item.Add("Quantity", 1);
                item.Add("Price_Per_Unit", 0);
                item.Add("Discount", 0);
                item.Add("Total_Amount", 0);
                item.Add("VAT_Rate", 0);
                item.Add("VAT_Amount", 0);
                lines.Add(item);
            };
            Invoice.Add("Items", lines);
            reg_local.Close();
            // Serialized once here; later changes to Invoice do not reach Inv_json unless it is
            // serialized again. Keys become property names as written, including "Additional
            // information" with its space.
            Inv_json = JsonConvert.SerializeObject(Invoice);
        }
        public String ShaamTokenEndpoint;
        public String TaxOpenAPIUrl;
        public String ShaamRedirectUrl;
        public String TaxGovClientId;
        public String TaxGovClientSecret;
        public String ApproveEndpoint;
        public String Inv_json;
        /// <summary>
        /// Maps JSON property names to values of mixed types: strings, ints, decimals and the item
        /// list.
        /// </summary>
        public Dictionary<String, Object> Invoice = new Dictionary<String, Object>();
        /// <summary>
        /// The four token fields start with the stored values, are cleared and refilled by
        /// GetToken, and are written back by SaveResult.
        /// </summary>
        public String RefToken;
        public String Token;
        public String Expr;
        public String RefExpr;
        /// <summary>
        /// Writes the approval outcome and the current tokens back. After a failed refresh, which
        /// leaves RefToken empty, the stored tokens are kept for the next run to refresh with.
        /// </summary>
        public void SaveResult(String code, String ApproveCode, String message)
        {
            RegistryKey reg_local = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry32);
            reg_local = reg_local.OpenSubKey("Software\\Norvarix\\SelneRex\\GetShaamToken", true);
            // The confirmation number, message and status string go under their own value names;
            // HeshToken gets an empty string when no confirmation came back.
            reg_local.SetValue("HeshToken", ApproveCode);
            reg_local.SetValue("Message", message);
            reg_local.SetValue("HeshTokenCode", code);
            if (!String.IsNullOrEmpty(RefToken))
            {
                reg_local.SetValue("Refresh_token", RefToken);
                reg_local.SetValue("Access_token", Token);
                reg_local.SetValue("Expiered", Expr);
                reg_local.SetValue("Ref_Expiered", RefExpr);
            }
            reg_local.Close();

        }
    }
}
