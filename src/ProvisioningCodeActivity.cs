/*
 * Provisions a new item on the custodian server as a workflow step. It reads the inputs and
 * rejects an empty title or a type that is not a Guid. It then builds the provision URL from the
 * server, SharePoint host and API key, posts a hand-built JSON body, and copies the reply into the
 * outputs. Execute drives this flow, while GetCustodianProvisionUrl and Provision are stateless
 * statics that can be called on their own. A reply with a non-empty Error throws before any output
 * is set.
 */
using System;
using System.Activities;
using System.Net;
using System.Text;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Workflow;

namespace CustodianCRMPlugin
{
	public class ProvisioningCodeActivity: CodeActivity
	{
		[Input("CustodianUrl")]
		[Default("https://custodian.example/")]
		[ArgumentDescription("Custodian server URL")]
		public InArgument<string> CustodianUrl { get; set; }

		[Input("SPHostUrl")]
		[ArgumentRequired]
		[ArgumentDescription("SharePoint Host Site URL")]
		public InArgument<string> SPHostUrl { get; set; }

		[Input("APIKey")]
		[ArgumentRequired]
		[ArgumentDescription("Custodian API Key. Get from the Settings page of custodian.")]
		public InArgument<string> APIKey { get; set; }

		[Input("Type")]
		[ArgumentRequired]
		[ArgumentDescription("Type Guid - identifies the custodian hierarchy level.")]
		public InArgument<string> Type { get; set; }

		[Input("ParentCode")]
		[ArgumentDescription("Code of the parent to provision under.")]
		public InArgument<string> ParentCode { get; set; }

		[Input("TemplateId")]
		[ArgumentDescription("Template ID to provision from")]
		[ArgumentRequired]
		public InArgument<string> TemplateId { get; set; }

		[Input("Title")]
		[ArgumentRequired]
		[ArgumentDescription("New item title.")]
		public InArgument<string> Title { get; set; }

		[Input("InterestedParties")]
		[ArgumentDescription("Semicolon-separated list of users or groups to assign access to.")]
		public InArgument<string> InterestedParties { get; set; }

		[Input("Default Properties")]
		[ArgumentDescription("List of default property values.")]
		public InArgument<string> DefaultProperties { get; set; }

		[Input("Secure")]
		[Default("False")]
		[ArgumentDescription("If true, then this is a secure item. Inheritance will be broken and ONLY interested parties will have access.")]
		public InArgument<bool> Secure { get; set; }

		[Output("Code")]
		[ArgumentDescription("New item code.")]
		public OutArgument<string> Code { get; set; }

		[Output("ID")]
		[ArgumentDescription("New item ID.")]
		public OutArgument<string> ID { get; set; }

		[Output("ServerRelativeUrl")]
		[ArgumentDescription("New item URL. Only set when Asynchronous is false.")]
		public OutArgument<string> ServerRelativeUrl { get; set; }

		[Output("JsonResp")]
		[ArgumentDescription("Full custodian JSON response.")]
		public OutArgument<string> JsonResp { get; set; }

		protected override void Execute(CodeActivityContext context)
		{
			var title = this.Title.Get(context);
			if (string.IsNullOrEmpty(title))
			{
				throw new InvalidPluginExecutionException("Empty value for title");
			}

			var typeStr = this.Type.Get(context);
			if (string.IsNullOrEmpty(typeStr))
			{
				throw new InvalidPluginExecutionException("Empty value for type (should be a guid)");
			}

			Guid type;
			if (!Guid.TryParse(typeStr, out type))
			{
				throw new InvalidPluginExecutionException("Type is not a valid guid");
			}

			// Null inputs become empty strings, so the JSON body carries "" for them rather than
			// the text of a null.
			var templateId = this.TemplateId.Get(context) ?? "";
			var interestedParties = this.InterestedParties.Get(context) ?? "";
			// Unlike the other strings, default properties are never escaped: Provision drops them
			// raw between braces, so they must already be JSON members, e.g. "A":"1" gives
			// {"A":"1"}, and empty gives {}.
			var defaultProps = this.DefaultProperties.Get(context) ?? "";
			var parentCode = this.ParentCode.Get(context) ?? "";
			bool secure = this.Secure.Get(context);

			var provisionUrl =
				GetCustodianProvisionUrl(this.CustodianUrl.Get(context), this.SPHostUrl.Get(context), this.APIKey.Get(context));

			var result =
				Provision(provisionUrl, secure, type, parentCode, templateId, title, interestedParties, defaultProps);

			// Checked first so that a failed call leaves every output unset.
			if (!string.IsNullOrEmpty(result.Error))
			{
				throw new InvalidPluginExecutionException(result.Error);
			}

			JsonResp.Set(context, result.JsonResponse);
			ID.Set(context, result.Id);
			Code.Set(context, result.Code);
			ServerRelativeUrl.Set(context, result.ServerRelativeUrl);
		}

		public static string GetCustodianProvisionUrl(string custodianUrl, string spHostUrl, string apiKey)
		{
			// Null or empty falls back to the same address given by the Default attribute on
			// CustodianUrl.
			if (string.IsNullOrEmpty(custodianUrl))
			{
				custodianUrl = "https://custodian.example/";
			}

			// Only the host URL is encoded, since it holds characters such as ':' and '/'; the API
			// key goes into the query as given.
			spHostUrl = WebUtility.UrlEncode(spHostUrl);
			return string.Format("{0}/API/Provision/?SPHostUrl={1}&APIKey={2}",
				custodianUrl.TrimEnd('/'), spHostUrl, apiKey);
		}

		public static ProvisionedItem Provision(string provisionUrl, bool secure, Guid type, string parentCode, string templateId, string title, string interestedParties, string defaultProperties)
		{
			// Doubled braces are literal braces in string.Format. The Guid "D" form is hyphenated,
			// and bool.ToString gives "True", which is lowercased because JSON only accepts true
			// and false.
			var json = string.Format("{{\"TypeGuid\":\"{0}\",\"Secure\":{1},\"ParentCode\":\"{2}\",\"TemplateId\":\"{3}\",\"Title\":\"{4}\",\"InterestedParties\":\"{5}\",\"DefaultProperties\":{{{6}}}}}",
				type.ToString("D"), secure.ToString().ToLowerInvariant(), JsonEscape(parentCode), JsonEscape(templateId), JsonEscape(title), JsonEscape(interestedParties), defaultProperties);

			return CodeActivityHelpers.Post<ProvisionedItem>(provisionUrl, json);
		}

		private static string JsonEscape(string value)
		{
			// Null and empty both give an empty string, so the caller's quotes still produce "".
			if (string.IsNullOrEmpty(value))
			{
				return string.Empty;
			}

			var sb = new StringBuilder(value.Length);
			foreach (var c in value)
			{
				switch (c)
				{
					case '"': sb.Append("\\\""); break;
					case '\\': sb.Append("\\\\"); break;
					default:
						if (c < 0x20 || c == '\u2028' || c == '\u2029')
						{
							sb.AppendFormat("\\u{0:x4}", (int)c);
						}
						else
						{
							sb.Append(c);
						}
						break;
				}
			}
			return sb.ToString();
		}
	}
}
