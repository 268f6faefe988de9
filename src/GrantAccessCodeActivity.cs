using System;
using System.Activities;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CustodianCRMPlugin
{
    /// <summary>
    /// Provide write access for the list of specified users to a folder by code.
    /// </summary>
    public class GrantAccessCodeActivity : CodeActivity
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
        /// Semicolon-separated list of user names or group names to which to assign access.
        /// </summary>
        [ArgumentDescription("Semicolon-separated list of user names or group names to which to assign access.")]
        [RequiredArgument]
        [Input("UserNames")]
        public InArgument<string> UserNames { get; set; }


        /// <summary>
        /// ID of the role to give to new users.
        /// </summary>
        [ArgumentDescription("ID of the role to give to new users.")]
        [Default("1073741830")]
        [Input("RoleId")]
        public InArgument<int> RoleId { get; set; }

        /// <summary>
        /// Whether or not to also add to the 'My' items of the specified users.
        /// </summary>
        [ArgumentDescription("Whether or not to also add to the 'My' items of the specified users.")]
        [Input("AddToMy")]
        public InArgument<bool> AddToMy { get; set; }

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
        /// Same flow as removal: validate the type, post, then fail the step on any returned error.
        /// </summary>
        protected override void Execute(CodeActivityContext context)
        {
            var typeString = Type.Get(context);
            if (string.IsNullOrEmpty(typeString))
            {
                throw new InvalidPluginExecutionException("Empty value for type (should be a guid)");
            }

            Guid type;
            if (!Guid.TryParse(typeString, out type))
            {
                throw new InvalidPluginExecutionException("Type is not a valid guid");
            }

            // RoleId defaults to 1073741830 when not set; AddToMy defaults to false.
            var response = GrantAccess(GetCustodianGrantAccessUrl(CustodianUrl.Get(context), SPHostUrl.Get(context), APIKey.Get(context), type), 
                Code.Get(context), UserNames.Get(context), RoleId.Get(context), AddToMy.Get(context));
            // Parse failures also set Error, so an unreadable reply fails the step here too.
            if (!string.IsNullOrEmpty(response.Error))
                throw new InvalidPluginExecutionException(response.Error);

            JsonResp.Set(context, response.JsonResponse);
            // Only reached when Error is empty, so Success is always true when set.
            Success.Set(context, string.IsNullOrEmpty(response.Error));
        }

        /// <summary>
        /// The type Guid is placed in the path in "D" form; the API key travels in the query string
        /// without encoding.
        /// </summary>
        public static string GetCustodianGrantAccessUrl(string custodianUrl, string spHostUrl, string apiKey, Guid type)
        {
            if (string.IsNullOrEmpty(custodianUrl))
                custodianUrl = "https://custodian-app.example/";

            // Encoding keeps the host URL's own ':' and '/' from being read as part of this query.
            spHostUrl = WebUtility.UrlEncode(spHostUrl);
            return $"{custodianUrl.TrimEnd('/')}/Provisionable/{type.ToString("D")}/GrantAccessByCode/?SPHostUrl={spHostUrl}&APIKey={apiKey}";
        }

        public static SecurityResultItem GrantAccess(string url, string code, string userNames, int roleId, bool addToMy)
        {
            // roleId and addToMy are sent as strings, so true becomes "True" and the service must
            // accept that form.
            var postParameters = $"{{\"code\":\"{JsonEscape(code)}\",\"userNames\":\"{JsonEscape(userNames)}\",\"roleId\":\"{roleId}\",\"addToMy\":\"{addToMy.ToString()}\"}}";
            return CodeActivityHelpers.Post<SecurityResultItem>(url, postParameters);

        }

        /// <summary>
        /// Copy of the escaping in the removal step; keep both in step if either changes.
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
