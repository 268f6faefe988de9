/*
 * Checks, without any service, three things: the plugin's JSON parsing into dictionaries, the
 * reply models built from service text, and the URLs the steps post to. Each test feeds literal
 * input and asserts exact results.
 */
using System;
using System.Collections.Generic;
using CustodianCRMPlugin;
using Xunit;

namespace CustodianCRMPlugin.Tests
{
    public class JsonParserTests
    {
        [Fact]
        public void NestedObjectBecomesADictionary()
        {
            // Objects are expected as Dictionary<string, object> at any depth, with leaf values as
            // strings.
            var parsed = JSONHelpers.ParseJSON("{\"a\":{\"b\":\"1\",\"c\":{\"d\":\"2\"}},\"e\":\"3\"}");

            var a = (Dictionary<string, object>)parsed["a"];
            Assert.Equal("1", a["b"]);
            Assert.Equal("2", ((Dictionary<string, object>)a["c"])["d"]);
            Assert.Equal("3", parsed["e"]);
        }

        [Fact]
        public void ArraysAreKeptUnderTheirKeyOrNumberedWithout()
        {
            var keyed = JSONHelpers.ParseJSON("{\"list\":[\"x\",{\"n\":\"1\"},7]}");
            var list = (List<object>)keyed["list"];
            Assert.Equal("x", list[0]);
            Assert.Equal("1", ((Dictionary<string, object>)list[1])["n"]);
            // The bare number 7 inside the array comes back as the string "7", not as an int.
            Assert.Equal("7", list[2]);

            // Arrays with no key are expected under generated keys array0, array1 and so on,
            // numbered from zero in the order they appear.
            var unkeyed = JSONHelpers.ParseJSON("{[\"a\"],[\"b\",\"c\"]}");
            Assert.Equal(new List<object> { "a" }, unkeyed["array0"]);
            Assert.Equal(new List<object> { "b", "c" }, unkeyed["array1"]);
        }

        [Fact]
        public void EscapesInsideStringsAreDecoded()
        {
            var parsed = JSONHelpers.ParseJSON("{\"u\":\"caf\\u00e9\",\"q\":\"say \\\"hi\\\"\",\"b\":\"C:\\\\dir\",\"next\":\"x\"}");

            Assert.Equal("caf\u00e9", parsed["u"]);
            Assert.Equal("say \"hi\"", parsed["q"]);
            Assert.Equal("C:\\dir", parsed["b"]);
            // An escaped quote or backslash must not end a string early; reading the following key
            // correctly shows the parser resumed in the right place.
            Assert.Equal("x", parsed["next"]);
        }

        [Fact]
        public void UnquotedValuesAreKeptAsText()
        {
            // Unquoted numbers and booleans are kept as their raw text rather than converted.
            var parsed = JSONHelpers.ParseJSON("{\"n\":42,\"t\":true}");

            Assert.Equal("42", parsed["n"]);
            Assert.Equal("true", parsed["t"]);
        }
    }

    public class ReplyModelTests
    {
        /// <summary>
        /// The fields of a full item reply except Number; tests wrap it in braces and append or
        /// replace fields.
        /// </summary>
        private const string Item = "\"Id\":\"i1\",\"Code\":\"C1\",\"ServerRelativeUrl\":\"/sites/a/C1\",\"Title\":\"T\",\"ParentCode\":\"P\",\"ParentTitle\":\"PT\",\"Status\":\"Active\"";

        [Fact]
        public void ServiceErrorIsKept()
        {
            Assert.Equal("Invalid API key", new SecurityResultItem("{\"Error\":\"Invalid API key\"}").Error);
            Assert.Equal("Invalid API key", new ProvisionedItem("{\"Error\":\"Invalid API key\"}").Error);
        }

        [Fact]
        public void MissingFieldEndsInErrorNotInAThrow()
        {
            // A reply that lacks required fields must set Error instead of throwing, and
            // JsonResponse keeps the raw text unchanged.
            var item = new ProvisionedItem("{\"Code\":\"C1\"}");

            Assert.False(string.IsNullOrEmpty(item.Error));
            Assert.Equal("{\"Code\":\"C1\"}", item.JsonResponse);
        }

        [Fact]
        public void ParentAndStatusMayBeMissing()
        {
            // Without ParentCode, ParentTitle and Status the item still parses without error, and
            // IsProvisioned is true with Status absent.
            var root = new ProvisionedItem("{\"Id\":\"i1\",\"Code\":\"C1\",\"ServerRelativeUrl\":\"/sites/a/C1\",\"Title\":\"T\"}");

            Assert.Null(root.Error);
            Assert.Null(root.ParentCode);
            Assert.True(root.IsProvisioned);
        }

        [Fact]
        public void NumberWinsOverParentalNumber()
        {
            // Number "5" wins over ParentalNumber "9"; with only ParentalNumber, even as a bare
            // number, its text becomes Number.
            var both = new ProvisionedItem("{" + Item + ",\"Number\":\"5\",\"ParentalNumber\":\"9\"}");
            var parentalOnly = new ProvisionedItem("{" + Item + ",\"ParentalNumber\":9}");

            Assert.Null(both.Error);
            Assert.Equal("5", both.Number);
            Assert.Equal("9", parentalOnly.Number);
        }

        [Theory]
        [InlineData("/sites/a/C1", true)]
        [InlineData("", false)]
        [InlineData("[pending]", false)]
        public void IsProvisionedNeedsAUrlNotStartingWithABracket(string url, bool provisioned)
        {
            // A real path gives true; an empty URL or one starting with '[' gives false.
            var item = new ProvisionedItem("{" + Item.Replace("/sites/a/C1", url) + "}");

            Assert.Equal(provisioned, item.IsProvisioned);
        }
    }

    public class UrlBuilderTests
    {
        private static readonly Guid Type = new Guid("11111111-2222-3333-4444-555555555555");

        [Fact]
        public void ProvisionUrlEncodesHostAndFallsBackToDefault()
        {
            // The host URL is percent-encoded (':' as %3A, '/' as %2F) and comes before APIKey; an
            // empty service URL falls back to the provision default host.
            Assert.Equal("https://records.test/API/Provision/?SPHostUrl=https%3A%2F%2Fsp.test%2Fsites%2Fa&APIKey=k",
                ProvisioningCodeActivity.GetCustodianProvisionUrl("https://records.test", "https://sp.test/sites/a", "k"));
            Assert.StartsWith("https://custodian.example/API/Provision/",
                ProvisioningCodeActivity.GetCustodianProvisionUrl("", "x", "k"));
        }

        [Fact]
        public void AccessUrlsCarryTypeAndEncodedHost()
        {
            Assert.Equal("https://records.test/Provisionable/11111111-2222-3333-4444-555555555555/GrantAccessByCode/?SPHostUrl=https%3A%2F%2Fsp.test&APIKey=k",
                GrantAccessCodeActivity.GetCustodianGrantAccessUrl("https://records.test", "https://sp.test", "k", Type));
            Assert.Equal("https://records.test/Provisionable/11111111-2222-3333-4444-555555555555/RemoveAccessByCode/?SPHostUrl=https%3A%2F%2Fsp.test&APIKey=k",
                RemoveAccessCodeActivity.GetCustodianRemoveAccessUrl("https://records.test", "https://sp.test", "k", Type));
            // Null and empty service URLs both fall back, and the access calls use a different
            // default host from Provision.
            Assert.StartsWith("https://custodian-app.example/Provisionable/",
                GrantAccessCodeActivity.GetCustodianGrantAccessUrl(null, "x", "k", Type));
            Assert.StartsWith("https://custodian-app.example/Provisionable/",
                RemoveAccessCodeActivity.GetCustodianRemoveAccessUrl("", "x", "k", Type));
        }

        [Fact]
        public void ItemByCodeUrl()
        {
            // Unlike the other URLs, this one has no trailing slash and no query string.
            Assert.Equal("https://records.test/api2-anon/Retrieve/ByCode", GetItemDetailsCodeActivity.GetItemByCodeUrl("https://records.test"));
            Assert.Equal("https://custodian-app.example/api2-anon/Retrieve/ByCode", GetItemDetailsCodeActivity.GetItemByCodeUrl(null));
        }

        [Fact]
        public void MakeFullUrlKeepsOneSlashAtEachJoin()
        {
            // A trailing slash on the base and slashes around the path collapse to one at each
            // join, and a bare path "x" gains both.
            Assert.Equal("https://records.test/sites/a/?SPHostUrl=h", CodeActivityHelpers.MakeFullUrl("https://records.test/", "/sites/a/", "h"));
            Assert.Equal("https://custodian.example/x/?SPHostUrl=h", CodeActivityHelpers.MakeFullUrl(null, "x", "h"));
        }
    }
}
