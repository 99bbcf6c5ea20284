/*
 * Each test runs clsSellingPartner against the stub server from the shared fixture, so its token
 * request and its API calls go over real HTTP. The asserted ASINs, prices and header values are
 * the ones the stub server serves for the seller these constants describe. The tests cover token
 * handling, paging and batching with progress callbacks, parsing of offers and catalog items, raw
 * calls with their rate-limit header, and the exception raised for refused credentials.
 */
using common.spapi;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace common.tests
{
    /// <summary>
    /// IClassFixture makes xUnit create one clsStubServer for all tests in this class and dispose
    /// it after the last one, so the stub process starts once.
    /// </summary>
    public class clsSellingPartnerTests : IClassFixture<clsStubServer>
    {
        // stubs/spapi/data.json の出品者
        private const string sClientId = "amzn1.application-oa2-client.stub";
        private const string sClientSecret = "stub-client-secret";
        private const string sAccessKey = "AKIASTUBACCESSKEY";
        private const string sSecretKey = "stub/secret+key";
        private const string sRefreshToken = "Atzr|stub-refresh-token";

        private readonly clsStubServer server;

        public clsSellingPartnerTests(clsStubServer _server)
        {
            server = _server;
        }

        /// <summary>
        /// Both the token endpoint and the API endpoint point at the same stub URL. The defaults
        /// build a client the server accepts, and the theory below passes a wrong refresh token or
        /// secret key through these parameters.
        /// </summary>
        private clsSellingPartner Create(string _refreshtoken = sRefreshToken, string _secretkey = sSecretKey)
        {
            return new clsSellingPartner(sClientId, sClientSecret, sAccessKey, _secretkey, _refreshtoken) { AuthEndpoint = server.Url, Endpoint = server.Url };
        }

        [Fact]
        public async Task GetAccessToken_KeepsTheIssuedToken()
        {
            var sp = Create();
            // Item1 is success, Item2 the HTTP status and Item3 the response body. The body must
            // contain the token kept on the instance, which shows the client stores what was
            // issued.
            var rc = await sp.getAccessToken();
            Assert.True(rc.Item1);
            Assert.Equal(200, rc.Item2);
            Assert.Contains(sp.access_token, rc.Item3);
            // The prefix differs from the refresh token's, so the stored value cannot be the
            // refresh token passed in.
            Assert.StartsWith("Atza|", sp.access_token);
        }

        [Fact]
        public async Task Check_SucceedsWithValidCredentials()
        {
            Assert.Equal((true, 200), await Create().Check());
        }

        [Fact]
        public async Task SearchFromKeyword_CollectsEveryPage()
        {
            var lstProgress = new List<int>();
            // The progress callback gets a running total after each page: 2 after the first and 3
            // after the second, which matches the three ASINs returned.
            var lst = await Create().SearchFromKeyword("coffee mug", 2, _progress: lstProgress.Add);
            Assert.Equal(new[] { "B0STUB0001", "B0STUB0002", "B0STUB0003" }, lst.Select(i => i.ASIN));
            Assert.Equal(new[] { 2, 3 }, lstProgress);
        }

        [Fact]
        public async Task GetCatalogItemFromASIN_SplitsIntoCallsOf20()
        {
            // Range(10, 23) yields 10 to 32, so there are 23 unknown ASINs plus two stub ASINs, 25
            // in all, and one of them is lower-case. Progress 20 then 25 means one call of 20 and
            // one of the remaining 5.
            var lstAsins = Enumerable.Range(10, 23).Select(i => $"B0NONE00{i}").Concat(new[] { "b0stub0003", "B0STUB0001" }).ToList();
            var lstProgress = new List<int>();
            var lst = await Create().GetCatalogItemFromASIN(lstAsins, _progress: lstProgress.Add);
            Assert.Equal(new[] { 20, 25 }, lstProgress);
            // Unknown ASINs add no entry. The lower-case input still comes back as upper-case
            // B0STUB0003, and sorting keeps the assertion independent of the order across calls.
            Assert.Equal(new[] { "B0STUB0001", "B0STUB0003" }, lst.Select(i => i.ASIN).OrderBy(s => s));
        }

        [Fact]
        public async Task GetCatalogItemFromEAN_FindsTheItem()
        {
            var lst = await Create().GetCatalogItemFromEAN("4900000000028");
            Assert.Equal("B0STUB0002", Assert.Single(lst).ASIN);
        }

        [Fact]
        public async Task GetItemOfferFromASIN_CountsAndParsesOffersOfTheCondition()
        {
            var lstProgress = new List<int>();
            // All three ASINs are reported in a single progress step of 3. The unknown ASIN yields
            // no entry, while B0STUB0002 yields an entry with zero offers.
            var lst = await Create().GetItemOfferFromASIN(new List<string>() { "B0STUB0001", "B0STUB0002", "B0UNKNOWN1" }, "New", lstProgress.Add);
            Assert.Equal(new[] { 3 }, lstProgress);
            Assert.Equal(2, lst.Count);
            var o1 = lst.Single(o => o.ASIN == "B0STUB0001");
            Assert.Equal(("New", 2, 1500M), (o1.ItemCondition, o1.OfferCount, o1.ListPrice));
            var s = o1.Offers.Single(o => o.SellerId == "A1STUBSELLER01");
            // Shipping is 0 and the points are 12 for this seller. ShipsFrom is the country code,
            // and SubCondition is lower-case even though the requested condition is "New".
            Assert.Equal((1200M, 0M, 12M, true, true, "JP", "new"), (s.ListingPrice, s.Shipping, s.PointsNumber, s.IsPrime, s.IsFulfilledByAmazon, s.ShipsFrom, s.SubCondition));
            Assert.Equal((24, 48, 5321, 98M), (s.ShippingTime.minimumHours, s.ShippingTime.maximumHours, s.FeedbackCount, s.SellerPositiveFeedbackRating));
            var o2 = lst.Single(o => o.ASIN == "B0STUB0002");
            Assert.Equal(0, o2.OfferCount);
            Assert.Empty(o2.Offers);
        }

        [Fact]
        public async Task GetItemOfferFromASIN_OneAsinReportsProgress()
        {
            var lstProgress = new List<int>();
            // The single-ASIN overload still reports progress, with 1. With "Used", SubCondition
            // and ConditionNotes come from the used offer.
            var o = Assert.Single(await Create().GetItemOfferFromASIN("B0STUB0001", "Used", lstProgress.Add));
            Assert.Equal(new[] { 1 }, lstProgress);
            Assert.Equal(1, o.OfferCount);
            var s = Assert.Single(o.Offers);
            Assert.Equal(("very_good", "Small scratch on the base."), (s.SubCondition, s.ConditionNotes));
        }

        [Fact]
        public async Task RawCalls_ReturnStatusBodyAndRateLimitHeader()
        {
            var sp = Create();
            // The raw calls take query parameters as a NameValueCollection. They return the
            // status, the body and the response headers, whose rate-limit value differs per
            // operation: 2.0 here and 0.1 for the offers batch.
            var p = new NameValueCollection() { { "identifiers", "B0STUB0004" }, { "identifiersType", "ASIN" } };
            var rc = await sp.searchCatalogItems(p);
            Assert.Equal((true, 200), (rc.Item1, rc.Item2));
            Assert.Contains("Amazon Basics Stub USB Cable", rc.Item3);
            Assert.Equal("2.0", rc.Item4.Single(h => h.Name == "x-amzn-RateLimit-Limit").Value);

            // The batch call takes its request body under the "json" key. Each request names the
            // offers path for one ASIN together with the method, the marketplace and the
            // condition.
            var json = "{\"requests\":[{\"uri\":\"/products/pricing/v0/items/B0STUB0002/offers\",\"method\":\"GET\",\"MarketplaceId\":\"A1VC38T7YXB528\",\"ItemCondition\":\"Used\"}]}";
            rc = await sp.getItemOffersBatch(new NameValueCollection() { { "json", json } });
            Assert.Equal((true, 200), (rc.Item1, rc.Item2));
            Assert.Contains("Box missing.", rc.Item3);
            Assert.Equal("0.1", rc.Item4.Single(h => h.Name == "x-amzn-RateLimit-Limit").Value);
        }

        [Theory]
        [InlineData("Atzr|wrong-refresh-token", sSecretKey, "400")]
        [InlineData(sRefreshToken, "wrong/secret+key", "403")]
        public async Task RefusedCredentials_ThrowWithTheStatus(string _refreshtoken, string _secretkey, string _status)
        {
            // Check throws SellingPartnerException with the status as its message: 400 when the
            // token request rejects the refresh token, and 403 when the API rejects the call made
            // with the wrong secret key.
            var ex = await Assert.ThrowsAsync<SellingPartnerException>(() => Create(_refreshtoken, _secretkey).Check());
            Assert.Equal(_status, ex.Message);
        }

        [Fact]
        public async Task CatalogParser_ConvertsUnitsAndMergesSections()
        {
            var lst = await Create().GetCatalogItemFromASIN(new List<string>() { "B0STUB0001", "B0STUB0002", "B0STUB0003" });
            var i1 = lst.Single(i => i.ASIN == "B0STUB0001");
            // Weights are expected in kg and lengths in cm after conversion, for example 0.35 kg
            // and 12 cm.
            Assert.Equal((0.35M, 0.5M, 12M, 9M, 10M, 14M), (i1.item_weight, i1.package_weight, i1.item_length, i1.item_width, i1.item_height, i1.package_length));
            Assert.Equal(new[] { "EAN:4900000000011", "JAN:4900000000011" }, i1.Identifiers.Select(d => $"{d.type}:{d.value}"));
            // There is one image per variant, MAIN first, and the kept link is the large image.
            Assert.Equal(new[] { "MAIN:1000", "PT01:500" }, i1.images.Select(m => $"{m.variant}:{m.height}"));
            Assert.EndsWith("mug-blue-large.jpg", i1.images[0].link);
            Assert.Equal(new[] { "Home & Kitchen:345", "Mugs:12" }, i1.browseClassification.Select(b => $"{b.title}:{b.rank}"));
            // B0STUB0001 has one parent and varies by color. B0STUB0003 lists B0STUB0001 and
            // B0STUB0002 as its children, while B0STUB0001 names B0STUB0009 as its parent.
            Assert.Equal(new[] { "B0STUB0009", "color" }, i1.relationships.parentAsins.Concat(i1.relationships.attributes));
            Assert.Equal((1500M, 2, new DateTime(2024, 3, 1)), (i1.list_price, i1.bullet_point.Count, i1.releaseDate));

            var i2 = lst.Single(i => i.ASIN == "B0STUB0002");
            Assert.Equal((0.45M, 12.70M, 10.16M), (i2.item_weight, i2.item_length, i2.item_width));
            Assert.Equal(("Stub Coffee Mug Red 350ml", "StubWorks", "MUG-350-RD", 1), (i2.item_name, i2.brand, i2.model_number, i2.item_package_quantity));
            Assert.Equal("Mugs:40", Assert.Single(i2.browseClassification.Select(b => $"{b.title}:{b.rank}")));

            var i3 = lst.Single(i => i.ASIN == "B0STUB0003");
            // This category carries rank 0.
            Assert.Equal("Gift Sets:0", Assert.Single(i3.browseClassification.Select(b => $"{b.title}:{b.rank}")));
            Assert.Equal((2, 2), (i3.item_package_quantity, i3.included_components.Count));
            Assert.Equal(new[] { "B0STUB0001", "B0STUB0002" }, i3.relationships.childAsins);
        }
    }
}
