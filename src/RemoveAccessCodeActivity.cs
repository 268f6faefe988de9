using System;
using System.Activities;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CustodianCRMPlugin
{
    /// <summary>
    /// Remove access for the list of specified users from a folder by code.
    /// </summary>
    public class RemoveAccessCodeActivity : CodeActivity
    {

        /// <summary>
        /// Custodian server URL
        /// </summary>
        [ArgumentDescription("Custodian server URL")]
        [Input("CustodianUrl")]
        [Default("https://custodian-app.example/")]
        public InArgument<string> CustodianUrl { get; set; }


        /// <summary>
        /// SharePoint Host Site URL
        /// </summary>
        [ArgumentDescription("SharePoint Host Site URL")]
        [RequiredArgument]
        [Input("SPHostUrl")]
        public InArgument<string> SPHostUrl { get; set; }


        /// <summary>
        /// Custodian API Key. Get from the Settings page of custodian.
        /// </summary>
        [ArgumentDescription("Custodian API Key. Get from the Settings page of custodian.")]
        [RequiredArgument]
        [Input("APIKey")]
        public InArgument<string> APIKey { get; set; }


        /// <summary>
        /// Code of the item to update security for.
        /// </summary>
        [ArgumentDescription("Code of the item to update security for.")]
        [RequiredArgument]
        [Input("Code")]
        public InArgument<string> Code { get; set; }


        /// <summary>
        /// Type Guid - identifies the custodian hierarchy level.
        /// </summary>
        [ArgumentDescription("Type Guid - identifies the custodian hierarchy level.")]
        [RequiredArgument]
        [Input("Type")]
        public InArgument<string> Type { get; set; }

        /// <summary>
        /// Semicolon-separated list of user names or group names from which to remove access.
        /// </summary>
        [ArgumentDescription("Semicolon-separated list of user names or group names to which to assign access.")]
        [RequiredArgument]
        [Input("UserNames")]
        public InArgument<string> UserNames { get; set; }


        /// <summary>
        /// Full JSON response from custodian.
        /// </summary>
        [ArgumentDescription("Full JSON response from custodian.")]
        [Output("JsonResp")]
        public OutArgument<string> JsonResp { get; set; }


        /// <summary>
        /// Whether or not the operation was a success.
        /// </summary>
        [ArgumentDescription("Whether or not the operation was a success.")]
        [Output("Success")]
        public OutArgument<bool> Success { get; set; }

        /// <summary>
        /// Validates the type first so no service call is made for an empty or malformed type.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            var typeString = Type.Get(context);
            if (string.IsNullOrEmpty(typeString))
            {
                throw new InvalidPluginExecutionException("Empty value for type (should be a guid)");
            }

            Guid type;
            // Guid.TryParse accepts the usual brace, hyphen and plain forms; anything else stops
            // the step.
            if (!Guid.TryParse(typeString, out type))
            {
                throw new InvalidPluginExecutionException("Type is not a valid guid");
            }

            // Code and user names are not checked here; a null value is sent as an empty JSON
            // string.
            var response = RemoveAccess(
                GetCustodianRemoveAccessUrl(CustodianUrl.Get(context), SPHostUrl.Get(context), APIKey.Get(context), type),
                Code.Get(context), 
                UserNames.Get(context));

            // Any error text, whether from the service or from a failed parse of its reply, fails
            // the whole workflow step.
            if (!string.IsNullOrEmpty(response.Error))
                throw new InvalidPluginExecutionException(response.Error);

            JsonResp.Set(context, response.JsonResponse);
            // Reached only when Error is empty, so this output is always true when it is set.
            Success.Set(context, string.IsNullOrEmpty(response.Error));
        }

        /// <summary>
        /// A null or empty base falls back to the default host; a trailing slash on the base is
        /// dropped, so one slash comes before the path.
        /// </summary>
        public static string GetCustodianRemoveAccessUrl(string custodianUrl, string spHostUrl, string apiKey, Guid type)
        {
            if (string.IsNullOrEmpty(custodianUrl))
                custodianUrl = "https://custodian-app.example/";

            // The host URL is encoded because it contains its own scheme and slashes; the API key
            // is appended unencoded.
            spHostUrl = WebUtility.UrlEncode(spHostUrl);
            return $"{custodianUrl.TrimEnd('/')}/Provisionable/{type.ToString("D")}/RemoveAccessByCode/?SPHostUrl={spHostUrl}&APIKey={apiKey}";
        }

        public static SecurityResultItem RemoveAccess(string url, string code, string userNames)
        {
            // Field names are quoted here; values are escaped so quotes, backslashes or control
            // characters in names cannot break the JSON.
            var postParameters = $"{{\"code\":\"{JsonEscape(code)}\",\"userNames\":\"{JsonEscape(userNames)}\"}}";
            return CodeActivityHelpers.Post<SecurityResultItem>(url, postParameters);

        }

        /// <summary>
        /// Escapes a value for a JSON string literal; null becomes empty so the property is still
        /// present.
        /// </summary>
        private static string JsonEscape(string value)
        {
            if (value == null) return string.Empty;
            var sb = new StringBuilder(value.Length);
            foreach (var c in value)
            {
                if (c == '"') sb.Append("\\\"");
                else if (c == '\\') sb.Append("\\\\");
                else if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                else sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
