/*
 * Runs each workflow step end to end against the in-process records service, through the same Run
 * that the example host uses. One server per test class is shared by all its tests, so items
 * accumulate. For that reason each test provisions its own items and reads their codes from the
 * replies.
 */
using System;
using System.Activities;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using CustodianCRMPlugin;
using Example;
using Microsoft.Xrm.Sdk;
using RecordsService;
using Xunit;

namespace CustodianCRMPlugin.Tests
{
    /// <summary>
    /// The records service stand-in, started in-process on a free loopback port for the step tests.
    /// </summary>
    public sealed class RecordsServiceFixture : IDisposable
    {
        public const string ApiKey = "test-key";
        public const string Type = "11111111-2222-3333-4444-555555555555";

        private readonly RecordsServer server;

        public RecordsServiceFixture()
        {
            // Listening on port 0 makes the OS pick a free loopback port; the probe is stopped so
            // the records server can bind that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            // The trailing slash is required because HttpListener only accepts prefixes that end
            // in '/'.
            Url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
            probe.Stop();
            server = new RecordsServer(Url, ApiKey);
            server.Start();
        }

        public string Url { get; }

        public void Dispose()
        {
            server.Dispose();
        }
    }

    public class StepTests : IClassFixture<RecordsServiceFixture>
    {
        private readonly RecordsServiceFixture service;

        public StepTests(RecordsServiceFixture service)
        {
            this.service = service;
        }

        private Dictionary<string, object> Run(CodeActivity step, params string[] inputs)
        {
            // Every step gets these inputs unless a test overrides them: the fixture's URL, key
            // and type, and a host whose path /sites/records becomes the base of root item URLs.
            var all = new Dictionary<string, string>
            {
                ["CustodianUrl"] = service.Url,
                ["SPHostUrl"] = "https://sp.test/sites/records",
                ["APIKey"] = RecordsServiceFixture.ApiKey,
                ["Type"] = RecordsServiceFixture.Type,
            };
            // Each extra input is "Name=value", split at the first '=', so names may hold spaces
            // and values may hold further '=' signs.
            foreach (var input in inputs)
                all[input.Substring(0, input.IndexOf('='))] = input.Substring(input.IndexOf('=') + 1);
            // Output names become keys, so ToDictionary would throw if a step had two outputs with
            // the same name.
            return Example.Program.Run(step, all, new WorkflowContext("account", Guid.NewGuid())).ToDictionary(p => p.Key, p => p.Value);
        }

        private (Dictionary<string, object> Parent, Dictionary<string, object> Child) ProvisionParentAndChild()
        {
            var parent = Run(new ProvisioningCodeActivity(), "Title=Client A", "InterestedParties=alice");
            // The quotes in the child's title exercise JSON escaping both ways, and its ParentCode
            // comes from the parent's reply.
            var child = Run(new ProvisioningCodeActivity(), "Title=Matter \"1\"", "ParentCode=" + parent["Code"], "Default Properties=\"Region\":\"North\"", "Secure=True");
            return (parent, child);
        }

        [Fact]
        public void ProvisioningCreatesAChildUnderItsParent()
        {
            var (parent, child) = ProvisionParentAndChild();

            // Codes are "R" plus a five-digit count, so a root URL looks like
            // /sites/records/R00003 and the child's URL nests under it.
            Assert.Equal("/sites/records/" + parent["Code"], parent["ServerRelativeUrl"]);
            Assert.Equal($"/sites/records/{parent["Code"]}/{child["Code"]}", child["ServerRelativeUrl"]);
            Assert.True(Guid.TryParse((string)child["ID"], out _));
            Assert.Contains($"\"Id\":\"{child["ID"]}\"", (string)child["JsonResp"]);
            Assert.Contains("\"Title\":\"Matter \\\"1\\\"\"", (string)child["JsonResp"]);
        }

        [Fact]
        public void GetItemDetailsReadsTheChildByCode()
        {
            var (parent, child) = ProvisionParentAndChild();

            var details = Run(new GetItemDetailsCodeActivity(), "Code=" + child["Code"]);

            Assert.Equal("Matter \"1\"", details["Title"]);
            Assert.Equal(parent["Code"], details["ParentCode"]);
            Assert.Equal("Client A", details["ParentTitle"]);
            // Trimming 'R' and leading zeros from the code gives the count the server sends as
            // Number; for example, R00012 gives "12".
            Assert.Equal(((string)child["Code"]).TrimStart('R', '0'), details["Number"]);
            Assert.Equal(true, details["IsProvisioned"]);
        }

        [Fact]
        public void GrantAccessGivesTheNamesTheDefaultRole()
        {
            var code = ProvisionParentAndChild().Child["Code"];

            // No RoleId is given, so each of the three names, with spaces and the trailing ';'
            // dropped, is expected with role 1073741830. The backslash in the last name comes back
            // escaped in JsonResp.
            var granted = Run(new GrantAccessCodeActivity(), "Code=" + code, "UserNames=carol; dave; CONTOSO\\ursula;", "AddToMy=True");

            Assert.Equal(true, granted["Success"]);
            Assert.Equal($"{{\"Code\":\"{code}\",\"Access\":{{\"carol\":\"1073741830\",\"dave\":\"1073741830\",\"CONTOSO\\\\ursula\":\"1073741830\"}}}}", granted["JsonResp"]);
        }

        [Fact]
        public void RemoveAccessTakesTheNamesAway()
        {
            var code = ProvisionParentAndChild().Child["Code"];
            // Grants role 5 first, so the remaining name shows the role it kept after the removal.
            Run(new GrantAccessCodeActivity(), "Code=" + code, "UserNames=carol;dave", "RoleId=5");

            var removed = Run(new RemoveAccessCodeActivity(), "Code=" + code, "UserNames=carol");

            Assert.Equal(true, removed["Success"]);
            Assert.Equal($"{{\"Code\":\"{code}\",\"Access\":{{\"dave\":\"5\"}}}}", removed["JsonResp"]);
        }

        [Fact]
        public void GetEntityParametersCopiesTheContextInDeclarationOrder()
        {
            var context = new WorkflowContext("account", Guid.NewGuid());

            // No service call is made. Outputs must follow declaration order, and
            // SecondaryEntityName must be present with a null value, since the context leaves it
            // unset.
            var outputs = Example.Program.Run(new GetEntityParametersCodeActivity(), new Dictionary<string, string>(), context);

            Assert.Equal(new[] { "PrimaryEntityID", "PrimaryEntityName", "SecondaryEntityName", "Request Id", "Correlation Id", "InitiatingUser Id", "Operation Id" }, outputs.Select(o => o.Key));
            Assert.Equal(new object[]
            {
                context.PrimaryEntityId.ToString(), "account", null, context.RequestId.ToString(), context.CorrelationId.ToString(),
                context.InitiatingUserId.ToString(), context.OperationId.ToString(),
            }, outputs.Select(o => o.Value));
        }

        [Theory]
        [InlineData("Provisioning", "Type=", "Empty value for title")]
        [InlineData("Provisioning", "Title=T|Type=", "Empty value for type (should be a guid)")]
        [InlineData("Provisioning", "Title=T|Type=not-a-guid", "Type is not a valid guid")]
        [InlineData("GetItemDetails", "Type=", "Empty value for type (should be a guid)")]
        [InlineData("GetItemDetails", "Code=", "Empty value for item code")]
        [InlineData("GrantAccess", "Type={1234}", "Type is not a valid guid")]
        [InlineData("RemoveAccess", "Type=", "Empty value for type (should be a guid)")]
        public void InvalidInputsFailTheStepBeforeAnyCall(string step, string inputs, string message)
        {
            // Finds the step by its type name; for example, "GrantAccess" gives
            // CustodianCRMPlugin.GrantAccessCodeActivity.
            var activity = (CodeActivity)Activator.CreateInstance(typeof(CodeActivityHelpers).Assembly.GetType($"CustodianCRMPlugin.{step}CodeActivity"));

            // Inputs are separated by '|', and the appended CustodianUrl replaces the fixture's,
            // so the expected message can only come from the step's own checks.
            var error = Assert.Throws<InvalidPluginExecutionException>(() => Run(activity, inputs.Split('|').Append("CustodianUrl=http://127.0.0.1:1/").ToArray()));

            Assert.Equal(message, error.Message);
        }

        [Fact]
        public void ServiceErrorsFailTheStepWithTheirText()
        {
            var unknown = Assert.Throws<InvalidPluginExecutionException>(() =>
                Run(new GrantAccessCodeActivity(), "Code=R99999", "UserNames=carol"));
            var wrongKey = Assert.Throws<InvalidPluginExecutionException>(() =>
                Run(new ProvisioningCodeActivity(), "Title=T", "APIKey=wrong"));
            // RemoveAccess itself does not reject an empty Code. The code reaches the server,
            // whose "code is required" text is expected as the exception message.
            var missingCode = Assert.Throws<InvalidPluginExecutionException>(() =>
                Run(new RemoveAccessCodeActivity(), "Code=", "UserNames=carol"));

            // R99999 is never provisioned, so the server's not-found text is expected word for
            // word.
            Assert.Equal($"No item of type {RecordsServiceFixture.Type} with code R99999", unknown.Message);
            Assert.Equal("Invalid API key", wrongKey.Message);
            Assert.Equal("code is required", missingCode.Message);
        }
    }
}
