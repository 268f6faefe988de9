using System;
using System.Activities;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CustodianCRMPlugin
{

    /// <summary>
    /// Fetches item details from the custodian database via the API. 
    /// Should be executed after Create New Folder
    /// </summary>
    public class GetItemDetailsCodeActivity : CodeActivity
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
        /// Type Guid - identifies the custodian hierarchy level.
        /// </summary>
        [ArgumentDescription("Type Guid - identifies the custodian hierarchy level.")]
        [RequiredArgument]
        [Input("Type")]
        public InArgument<string> Type { get; set; }


        /// <summary>
        /// Item Code.
        /// </summary>
        [ArgumentDescription("Item Code.")]
        [Input("Code")]
        public InArgument<string> Code { get; set; }

        /// <summary>
        /// Code of the item parent.
        /// </summary>
        [ArgumentDescription("Code of the item parent.")]
        [Output("ParentCode")]
        public OutArgument<string> ParentCode { get; set; }

        /// <summary>
        /// Item Parent Title
        /// </summary>
        [ArgumentDescription("Item Parent Title")]
        [Output("ParentTitle")]
        public OutArgument<string> ParentTitle { get; set; }

        /// <summary>
        /// Item title.
        /// </summary>
        [ArgumentDescription("Item title.")]
        [RequiredArgument]
        [Output("Title")]
        public OutArgument<string> Title { get; set; }


        /// <summary>
        /// Item ID.
        /// </summary>
        [ArgumentDescription("Item ID.")]
        [Output("ID")]
        public OutArgument<string> ID { get; set; }


        /// <summary>
        /// Item URL
        /// </summary>
        [ArgumentDescription("Item URL")]
        [Output("ServerRelativeUrl")]
        public OutArgument<string> ServerRelativeUrl { get; set; }

        /// <summary>
        /// Item Status
        /// </summary>
        [ArgumentDescription("Item Status")]
        [Output("Status")]
        public OutArgument<string> Status { get; set; }

        /// <summary>
        /// Item number
        /// </summary>
        [ArgumentDescription("Item number")]
        [Output("Number")]
        public OutArgument<string> Number { get; set; }


        /// <summary>
        /// Whether or not the item is provisioned.
        /// </summary>
        [ArgumentDescription("Whether or not the item is provisioned.")]
        [Output("IsProvisioned")]
        public OutArgument<bool> IsProvisioned { get; set; }

        /// <summary>
        /// Full custodian JSON response.
        /// </summary>
        [ArgumentDescription("Full custodian JSON response.")]
        [Output("JsonResp")]
        public OutArgument<string> JsonResp { get; set; }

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

            var code = Code.Get(context);

            if (string.IsNullOrEmpty(code))
            {
                throw new InvalidPluginExecutionException("Empty value for item code");
            }

            var response = GetItem(GetItemByCodeUrl(CustodianUrl.Get(context)), type, code, APIKey.Get(context), SPHostUrl.Get(context));
            JsonResp.Set(context, response.JsonResponse);
            ID.Set(context, response.Id);
            Code.Set(context, response.Code);
            ServerRelativeUrl.Set(context, response.ServerRelativeUrl);
            IsProvisioned.Set(context, response.IsProvisioned);
            Number.Set(context, response.Number);
            Title.Set(context, response.Title);
            ParentTitle.Set(context, response.ParentTitle);
            Status.Set(context, response.Status);
            ParentCode.Set(context, response.ParentCode);
        }



        public static ProvisionedItem GetItem(string url, Guid type, string code, string apiKey, string spHostUrl)
        {
            var postParameters = $"{{Type:\"{type.ToString("D")}\",Code:\"{JsonEscape(code)}\",APIKey:\"{JsonEscape(apiKey)}\",SPHostUrl:\"{JsonEscape(spHostUrl)}\"}}";
            return CodeActivityHelpers.Post<ProvisionedItem>(url, postParameters);
        }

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

        public static string GetItemByCodeUrl(string custodianUrl)
        {
            if (string.IsNullOrEmpty(custodianUrl))
                custodianUrl = "https://custodian-app.example/";

            return $"{custodianUrl.TrimEnd('/')}/api2-anon/Retrieve/ByCode";
        }
    }
}
