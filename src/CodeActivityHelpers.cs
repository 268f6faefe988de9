/*
 * Sends a JSON body to the custodian service by HTTP POST and builds the result by passing the
 * whole reply text to the target type's string constructor; it also joins a base address and
 * relative path into one URL.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace CustodianCRMPlugin
{
    public static class CodeActivityHelpers
    {
        public static string MakeFullUrl(string custodianUrl, string serverRelativeUrl, string spHostUrl)
        {
            if (string.IsNullOrEmpty(custodianUrl))
                custodianUrl = "https://custodian.example";

            custodianUrl = custodianUrl.Trim('/');
            serverRelativeUrl = serverRelativeUrl.Trim('/');
            return $"{custodianUrl}/{serverRelativeUrl}/?SPHostUrl={spHostUrl}";
        }

        public static T Post<T>(string url, string post)
        {
            var request = WebRequest.Create(url);
            request.UseDefaultCredentials = false; // if the endpoint uses integrated Windows Authentication, set this option to true.
            request.Timeout = (int)TimeSpan.FromMinutes(20).TotalMilliseconds;
            var data = System.Text.Encoding.UTF8.GetBytes(post);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.ContentLength = data.Length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(data, 0, data.Length);
            }
            using (var webResponse = request.GetResponse().GetResponseStream())
            {
                var streamReader = new StreamReader(webResponse);
                // T needs a public constructor taking one string, as ProvisionedItem and
                // SecurityResultItem have; the reply is read to the end and passed to it unparsed.
                return (T)Activator.CreateInstance(typeof(T), new object[] { streamReader.ReadToEnd() });
            }
        }
    }
}
