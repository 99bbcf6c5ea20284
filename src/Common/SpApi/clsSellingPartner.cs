/*
 * Wraps calls to the Selling Partner API. A refresh token is exchanged for an access token,
 * requests are signed with AWS Signature Version 4, and JSON responses are mapped into
 * catalog-item and offer objects. Public lookup methods build parameter collections and hand them
 * to a rate-limited caller for their operation, which then goes through Request. Request fetches a
 * fresh access token before every call, retries on HTTP 429 and throws SellingPartnerException for
 * any status of 400 or above. Calls share mutable state: the latest access_token, the two
 * TimeLimiter objects and the intervals they were built from, which are rebuilt when response
 * headers report a different rate.
 */
using RestSharp;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using common.spapi.signature;
using RateLimiter;
using ComposableAsync;

namespace common.spapi
{
    /// <summary>
    /// Holds one set of credentials and endpoints for all calls made through an instance. Endpoint,
    /// AuthEndpoint, AWSRegion and MarketplaceId are read at call time, so changing them affects
    /// the next request. access_token is overwritten by every Request, and the two limiters and
    /// their interval fields are shared by every call of their operation on the same instance.
    /// </summary>
    internal class clsSellingPartner
    {
        /// <summary>
        /// 開発者ID
        /// </summary>
        public string client_id { get; protected set; } = "";
        /// <summary>
        /// シークレットトークン
        /// </summary>
        public string client_secret { get; protected set; } = "";
        /// <summary>
        /// アクセスキー
        /// </summary>
        public string AccessKey { get; protected set; } = "";
        /// <summary>
        /// シークレットキー
        /// </summary>
        public string SecretKey { get; protected set; } = "";
        /// <summary>
        /// リフレッシュトークン
        /// </summary>
        public string refresh_token { get; protected set; } = "";

        /// <summary>
        /// アクセストークン
        /// </summary>
        public string access_token { get; protected set; } = "";
        /// <summary>
        /// マーケットプレイスID
        /// </summary>
        public string MarketplaceId { get; set; } = "A1VC38T7YXB528";
        /// <summary>
        /// リージョン
        /// </summary>
        public string AWSRegion { get; set; } = "us-west-2";
        /// <summary>
        /// LWA認証エンドポイント
        /// </summary>
        public string AuthEndpoint { get; set; } = "https://api.amazon.com";
        /// <summary>
        /// SP-APIエンドポイント
        /// </summary>
        public string Endpoint { get; set; } = "https://sellingpartnerapi-fe.amazon.com";

        /// <summary>
        /// Paces searchCatalogItems to one call per interval. It starts at
        /// tsSearchCatalogItemsValue seconds and is replaced by a new limiter whenever the
        /// x-amzn-RateLimit-Limit header implies a different interval.
        /// </summary>
        private TimeLimiter rlSearchCatalogItems;
        /// <summary>
        /// Paces getItemOffersBatch in the same way, starting from tsItemOfferBatchValue seconds.
        /// It is replaced when a response header yields a different interval.
        /// </summary>
        private TimeLimiter rlItemOfferBatch;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_clientid">開発者ID</param>
        /// <param name="_clientsecret">シークレットトークン</param>
        /// <param name="_accesskey">アクセスキー</param>
        /// <param name="_secretkey">シークレットキー</param>
        /// <param name="_refreshtoken">リフレッシュトークン</param>
        public clsSellingPartner(string _clientid, string _clientsecret, string _accesskey, string _secretkey, string _refreshtoken)
        {
            // The credentials live only in these properties. getAccessToken reads client_id,
            // client_secret and refresh_token, and Request reads AccessKey and SecretKey when it
            // signs.
            client_id = _clientid;
            client_secret = _clientsecret;
            AccessKey = _accesskey;
            SecretKey = _secretkey;
            refresh_token = _refreshtoken;

            // Field initializers run before the constructor body, so tsSearchCatalogItemsValue is
            // already 1 and tsItemOfferBatchValue already 15 here. The limiters therefore start at
            // one call per second and one call per 15 seconds.
            rlSearchCatalogItems = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(tsSearchCatalogItemsValue));
            rlItemOfferBatch = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(tsItemOfferBatchValue));
        }

        /// <summary>
        /// アクセストークンを取得する
        /// </summary>
        public async Task<(bool, int, string, List<Parameter>)> getAccessToken()
        {
            // Returns success, HTTP status, raw body and response headers. Success means the body
            // parsed as JSON and held a string access_token, which is also stored in the
            // access_token field for Request to send. Status 0 and an empty header list remain
            // when the response provides neither.
            bool bSuccess = false;
            int iStatusCode = 0;
            string sResponse = "";
            List<Parameter> lstHeaders = new List<Parameter>();

            // A new client is built per call on AuthEndpoint, and the token path below is resolved
            // against it.
            var sClient = new RestClient(AuthEndpoint);

            var sRequest = new RestRequest("/auth/o2/token", Method.Post);
            // This is a refresh-token grant, so the refresh_token given to the constructor is
            // reused on every call. The four values are added with the encode flag set, and
            // RestSharp sends them as form fields of the POST.
            sRequest.AddParameter("grant_type", "refresh_token", true);
            sRequest.AddParameter("refresh_token", refresh_token, true);
            sRequest.AddParameter("client_id", client_id, true);
            sRequest.AddParameter("client_secret", client_secret, true);

            var sResult = await sClient.ExecuteAsync(sRequest);

            // A failed call or an empty body skips parsing but still reaches the status handling
            // below. The status and body are therefore still reported to the caller, or raised as
            // an exception.
            if (sResult.IsSuccessful == true && !string.IsNullOrWhiteSpace(sResult.Content))
            {
                JsonDocument jdResult = null;
                // Invalid JSON is swallowed and leaves jdResult null, so bSuccess stays false
                // without throwing here. A 2xx response with unreadable JSON therefore returns
                // false together with its status.
                try
                {
                    jdResult = JsonDocument.Parse(sResult.Content);
                }
                catch { }

                if (jdResult != null)
                {
                    JsonElement jeResultRoot = jdResult.RootElement;
                    if (jeResultRoot.TryGetProperty("access_token", out JsonElement jeAccessToken))
                    {
                        // A non-string access_token, for example JSON null, is ignored. The
                        // access_token field keeps whatever value it had before.
                        if (jeAccessToken.ValueKind == JsonValueKind.String)
                        {
                            access_token = jeAccessToken.GetString();
                            bSuccess = true;
                        }
                    }
                }
            }
            // A null header collection makes the list constructor throw, and the catch swallows
            // it. Status and body are assigned first, so they survive that case and lstHeaders
            // stays the empty list created above.
            try
            {
                iStatusCode = (int)sResult.StatusCode;
                sResponse = sResult.Content;
                lstHeaders = new List<Parameter>(sResult.Headers);
            }
            catch { }

            // Any status of 400 or more becomes SellingPartnerException carrying only the number
            // as text; for example, 401 becomes "401". Status 0, as RestSharp reports when no
            // response arrived, does not throw and returns bSuccess false.
            if (400 <= iStatusCode)
            {
                throw new SellingPartnerException(iStatusCode.ToString());
            }

            return (bSuccess, iStatusCode, sResponse, lstHeaders);
        }

        /// <summary>
        /// The interval in seconds behind rlSearchCatalogItems. Each newly derived interval is
        /// compared with it, so the limiter is rebuilt only when the reported rate changes.
        /// </summary>
        double tsSearchCatalogItemsValue = 1;
        /// <summary>
        /// 商品情報を複数の検索条件で取得 
        /// カタログアイテムAPI使用
        /// </summary>
        /// <param name="_params"></param>
        /// <returns></returns>
        public async Task<(bool, int, string, List<Parameter>)> searchCatalogItems(NameValueCollection _params)
        {
            // The caller's collection is modified in place. When CallSearchCatalogItems reuses it
            // for later pages the key already exists and is not added twice, and a caller-supplied
            // marketplaceIds takes precedence over the MarketplaceId property.
            if (!_params.AllKeys.Contains("marketplaceIds")) { _params.Add("marketplaceIds", MarketplaceId); }

            // 1秒間の制限が1で読めるため、最初に1、それからx-amzn-RateLimit-Limitの値を見て変更する。
            await rlSearchCatalogItems;

            // Awaiting the limiter above suspends until the current interval allows another call.
            // Request then fetches a token, signs, and sends the GET with every parameter in the
            // query string.
            var rc = await Request("/catalog/2022-04-01/items", _params, Method.Get);

            if (rc.Item4 != null && rc.Item4.Count > 0)
            {
                // Request never returns a null header list, but the list can be empty when the
                // response had no headers. The name match is an exact, case-sensitive string
                // comparison, and if no header matches, the interval stays as it is.
                var rl = rc.Item4.Where(h => h.Name == "x-amzn-RateLimit-Limit")?.FirstOrDefault();
                if ((rl != null))
                {
                    // 1秒間の制限のため、1.5を割ると制限回数を超える可能性がある。
                    var value = 1.5 / clsCommon.StringToDouble(rl.Value.ToString(), 1);

                    // The doubles are compared exactly, and only a change rebuilds the limiter and
                    // pauses. The pause uses the whole-second part of the interval: 0.75 s gives
                    // (int)0.75 = 0 and no pause, while 22.49 s gives 22 × 1000 = 22000 ms.
                    if(value != tsSearchCatalogItemsValue)
                    {
                        rlSearchCatalogItems = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(value));
                        await Task.Delay((int)value * 1000);
                    }
                    // The value is stored even when unchanged, so the next response is compared
                    // against the interval now in force.
                    tsSearchCatalogItemsValue = value;
                }
            }

            // The tuple goes back as Request produced it. A status of 400 or more never reaches
            // this point, because Request throws first.
            return rc;
        }
        /// <summary>
        /// The interval in seconds behind rlItemOfferBatch, starting at one batch call every 15
        /// seconds until a header says otherwise.
        /// </summary>
        double tsItemOfferBatchValue = 15;

        /// <summary>
        /// 状態別の出品者価格を一括で取得
        /// 単品品目オファーAPI使用
        /// </summary>
        /// <param name="_params"></param>
        /// <returns></returns>
        public async Task<(bool, int, string, List<Parameter>)> getItemOffersBatch(NameValueCollection _params)
        {
            // 1秒間の制限が0.0667で読めるため、最初に15、それからx-amzn-RateLimit-Limitの値を見て変更する。
            await rlItemOfferBatch;
            // The awaited limiter above paces the batches. The collection is expected to carry a
            // key named json in any letter case, which Request turns into the raw JSON body of
            // this POST.
            var rc = await Request("/batches/products/pricing/v0/itemOffers", _params, Method.Post);
            if(rc.Item4 != null && rc.Item4.Count > 0)
            {
                var rl = rc.Item4.Where(h => h.Name == "x-amzn-RateLimit-Limit")?.FirstOrDefault();
                if ((rl != null))
                {
                    // 1秒間の制限のため、1.5を割ると制限回数を超える可能性がある。
                    var value = 1.5 / clsCommon.StringToDouble(rl.Value.ToString(), 1);

                    // Same rebuild rule as searchCatalogItems. A header of 0.1 gives 1.5 / 0.1 =
                    // 15 s, equal to the starting value, so nothing is rebuilt. A header of 0.5
                    // gives 3 s, a new limiter and a 3000 ms pause before returning.
                    if (value != tsItemOfferBatchValue)
                    {
                        rlItemOfferBatch = TimeLimiter.GetFromMaxCountByInterval(1, TimeSpan.FromSeconds(value));
                        await Task.Delay((int)value * 1000);
                    }
                    tsItemOfferBatchValue = value;
                }
            }

            return rc;
        }

        /// <summary>
        /// SP-APIリクエスト
        /// </summary>
        /// <param name="_path">パス</param>
        /// <param name="_params">パラメータ</param>
        /// <param name="_method">メソッド</param>
        /// <returns></returns>
        /// <exception cref="SellingPartnerException"></exception>
        protected async Task<(bool, int, string, List<Parameter>)> Request(string _path, NameValueCollection _params, Method _method = Method.Post)
        {
            // Shared by both operations. Any status of 400 or more, from either the token call or
            // the API call, is thrown as SellingPartnerException rather than returned. Callers
            // therefore see bSuccess false only for statuses below 400, such as 0 or a 3xx, or a
            // token response without a usable token.
            bool bSuccess = false;
            int iStatusCode = 0;
            string sResponse = "";
            List<Parameter> lstHeaders = new List<Parameter>();

            // A token is fetched before every request and overwrites the access_token field. A
            // token failure at 400 or above throws out of getAccessToken before any API request is
            // built.
            var rc = await getAccessToken();
            if (rc.Item1 == true)
            {
                var sClient = new RestClient(Endpoint);
                var sRequest = new RestRequest(_path, _method);
                // The token goes into the x-amz-access-token header before signing. Added at this
                // point, it is part of what the signer sees.
                sRequest.AddHeader("x-amz-access-token", access_token);

                if (_params != null)
                {
                    foreach (var k in _params.AllKeys)
                    {
                        // For GET, every key becomes a query-string parameter. The
                        // NameValueCollection indexer joins repeated values of one key with
                        // commas, so two Add calls of A and B under one key send "A,B".
                        if (_method == Method.Get)
                        {
                            sRequest.AddParameter(k, _params[k], ParameterType.QueryString);
                        }
                        else
                        {
                            // For other methods, the key json, matched case-insensitively through
                            // ToUpper, supplies a raw JSON body with the JSON data format set. Any
                            // other key is added as an ordinary parameter, which RestSharp sends
                            // as form data on a POST.
                            if (k.ToUpper() == "JSON")
                            {
                                sRequest.RequestFormat = DataFormat.Json;
                                sRequest.AddParameter("application/json", _params[k], ParameterType.RequestBody);
                            }
                            else
                            {
                                sRequest.AddParameter(k, _params[k]);
                            }
                        }
                    }
                }

                // Signing uses AccessKey, SecretKey and AWSRegion, with the host taken from
                // Endpoint's base URL, so changing Endpoint also changes the signed host. It comes
                // after every header and parameter is in place, because a Signature Version 4
                // signature covers the query string, signed headers and body hash.
                var awsAuthenticationCredentials = new AWSAuthenticationCredentials
                {
                    AccessKeyId = AccessKey,
                    SecretKey = SecretKey,
                    Region = AWSRegion
                };
                // Sign returns the request and it replaces sRequest. The retry loop below resends
                // this same signed request.
                sRequest = new AWSSigV4Signer(awsAuthenticationCredentials).Sign(sRequest, sClient.Options.BaseUrl.Host);

                RestResponse sResult = null;
                // Up to three attempts are made, and only HTTP 429 is retried. A one-second pause
                // follows each 429, including the third, so three 429s cost about three seconds
                // before the 429 is thrown below. Any other status, success or failure, ends the
                // loop at once.
                for (int iRetry = 0; iRetry < 3; iRetry++)
                {
                    sResult = await sClient.ExecuteAsync(sRequest);
                    if (sResult.StatusCode != HttpStatusCode.TooManyRequests)
                    {
                        break;
                    }
                    await Task.Delay(1000);
                }

                // The result comes from the last attempt made. Headers are copied inside try/catch
                // because a null header collection would make the list constructor throw, which
                // would leave the empty list in place.
                if (sResult != null)
                {
                    bSuccess = sResult.IsSuccessful;
                    iStatusCode = (int)sResult.StatusCode;
                    sResponse = sResult.Content;
                    try
                    {
                        lstHeaders = new List<Parameter>(sResult.Headers);
                    }
                    catch { }
                }
            }
            else
            {
                // Reached when getAccessToken returned without throwing but without a token, for
                // example status 0 after a transport failure or a 2xx body without access_token.
                // Its status and body are passed through and no API call is made.
                bSuccess = false;
                iStatusCode = rc.Item2;
                sResponse = rc.Item3;
                lstHeaders = new List<Parameter>();
            }

            // The single error exit of Request. A 429 that outlasted the retries and any other 4xx
            // or 5xx all become SellingPartnerException with the status as text.
            if (400 <= iStatusCode)
            {
                throw new SellingPartnerException(iStatusCode.ToString());
            }

            return (bSuccess, iStatusCode, sResponse, lstHeaders);
        }

        /// <summary>
        /// 接続確認
        /// </summary>
        /// <returns></returns>
        public async Task<(bool, int)> Check()
        {
            // A minimal keyword search, one result per page with only summaries, used as a
            // connectivity test. It exercises the token exchange, signing and the catalog limiter.
            // A status of 400 or more surfaces as SellingPartnerException rather than as a false
            // result.
            var param = new NameValueCollection();
            param.Add("keywords", "amazon");
            param.Add("includedData", "summaries");
            param.Add("pageSize", "1");
            var rc = await searchCatalogItems(param);
            return (rc.Item1, rc.Item2);
        }

        /// <summary>
        /// キーワードから商品一致情報を取得
        /// </summary>
        /// <param name="_keywords">検索文字列(50文字以下)</param>
        /// <param name="_pagesize">一回の取得数</param>
        /// <param name="_includeddata">取得する情報</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonCatalogItem>> SearchFromKeyword(string _keywords, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries", Action<int> _progress = null)
        {
            // Keyword search passes the progress callback down, so it receives the running count
            // of items found after each page. The default includedData requests eight data sets as
            // one comma-separated value.
            var p = new NameValueCollection();
            p.Add("keywords", _keywords);
            p.Add("includedData", _includeddata);
            p.Add("pageSize", _pagesize.ToString());
            return await CallSearchCatalogItems(p, _progress);
        }

        /// <summary>
        /// ASINから商品一致情報を取得
        /// </summary>
        /// <param name="_asin">ASIN</param>
        /// <param name="_pagesize">一回の取得数</param>
        /// <param name="_includeddata">取得する情報</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonCatalogItem>> GetCatalogItemFromASIN(string _asin, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries", Action<int> _progress = null)
        {
            // The single ASIN is wrapped in a one-element list. The result can still contain
            // several items or none.
            return await GetCatalogItemFromASIN(new List<string>() { _asin }, _pagesize, _includeddata, _progress);
        }

        /// <summary>
        /// ASINから商品一致情報を取得
        /// </summary>
        /// <param name="_asins">ASIN</param>
        /// <param name="_pagesize">一回の取得数</param>
        /// <param name="_includeddata">取得する情報</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonCatalogItem>> GetCatalogItemFromASIN(List<string> _asins, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries", Action<int> _progress = null)
        {
            // Identifiers are sent in the groups that Chunks(20) yields. Each group is joined with
            // commas into one identifiers value of type ASIN and paged separately through
            // CallSearchCatalogItems.
            var lstAmazonCatalogItem = new List<AmazonCatalogItem>();

            int iCount = 0;
            foreach (var c in _asins.Chunks(20))
            {
                var j = string.Join(",", c);
                // A new collection per group matters: searchCatalogItems adds marketplaceIds to it
                // and CallSearchCatalogItems writes pageToken into it. A reused collection would
                // carry one group's pageToken into the next group's first request.
                var p = new NameValueCollection();
                p.Add("identifiers", j);
                p.Add("identifiersType", "ASIN");
                p.Add("includedData", _includeddata);
                p.Add("pageSize", _pagesize.ToString());
                // Progress is not passed into the per-group call. It is reported here as the
                // running number of identifiers submitted, not items returned, so groups of 20 and
                // 5 report 20 and then 25.
                lstAmazonCatalogItem.AddRange(await CallSearchCatalogItems(p));
                iCount += c.Count();
                _progress?.Invoke(iCount);
            }
            return lstAmazonCatalogItem;
        }

        /// <summary>
        /// EANから商品一致情報を取得
        /// </summary>
        /// <param name="_ean">EAN</param>
        /// <param name="_pagesize">一回の取得数</param>
        /// <param name="_includeddata">取得する情報</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonCatalogItem>> GetCatalogItemFromEAN(string _ean, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries", Action<int> _progress = null)
        {
            // The single EAN is wrapped in a one-element list. The result can hold several catalog
            // items or none.
            return await GetCatalogItemFromEAN(new List<string>() { _ean }, _pagesize, _includeddata, _progress);
        }

        /// <summary>
        /// EANから商品一致情報を取得
        /// </summary>
        /// <param name="_eans">EAN</param>
        /// <param name="_pagesize">一回の取得数</param>
        /// <param name="_includeddata">取得する情報</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonCatalogItem>> GetCatalogItemFromEAN(List<string> _eans, int _pagesize = 20, string _includeddata = "attributes,dimensions,identifiers,images,productTypes,relationships,salesRanks,summaries", Action<int> _progress = null)
        {
            // Same grouping, paging and progress rules as the ASIN list overload, with
            // identifiersType set to EAN. Matches come back keyed by their ASIN, not by the EAN
            // sent.
            var lstAmazonCatalogItem = new List<AmazonCatalogItem>();
            int iCount = 0;
            foreach (var c in _eans.Chunks(20))
            {
                var j = string.Join(",", c);
                var p = new NameValueCollection();
                p.Add("identifiers", j);
                p.Add("identifiersType", "EAN");
                p.Add("includedData", _includeddata);
                p.Add("pageSize", _pagesize.ToString());
                lstAmazonCatalogItem.AddRange(await CallSearchCatalogItems(p));
                iCount += c.Count();
                _progress?.Invoke(iCount);
            }
            return lstAmazonCatalogItem;
        }

        /// <summary>
        /// searchCatalogItemsのコール
        /// </summary>
        /// <param name="_param">パラメータ</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        private async Task<List<AmazonCatalogItem>> CallSearchCatalogItems(NameValueCollection _param, Action<int> _progress = null)
        {
            // Runs in two phases. First it pages through searchCatalogItems, keeping each
            // successful raw body until a response has no nextToken. Then it parses the kept
            // bodies into AmazonCatalogItem objects, so an exception on a later page returns no
            // items at all.
            var lstAmazonCatalogItem = new List<AmazonCatalogItem>();
            var lstJson = new List<string>();
            string sNextToken = "";
            int iCount = 0;

            do
            {
                // Reset at the start of each pass. A failed page, an unparsable body, or one
                // without pagination.nextToken therefore ends the loop instead of resending the
                // previous token.
                sNextToken = "";

                var r = await searchCatalogItems(_param);

                if (r.Item1 == true)
                {
                    // Only successful bodies are kept. A result with bSuccess false, meaning a
                    // status below 400 without success, ends paging because sNextToken stays
                    // empty.
                    lstJson.Add(r.Item3);
                    JsonDocument jdResult = null;
                    try
                    {
                        jdResult = JsonDocument.Parse(r.Item3);
                    }
                    catch { }

                    if (jdResult != null)
                    {
                        JsonElement jeResultRoot = jdResult.RootElement;
                        if (jeResultRoot.TryGetProperty("pagination", out JsonElement jePagination) && jePagination.TryGetProperty("nextToken", out JsonElement jeNextToken))
                        {
                            if (jeNextToken.ValueKind == JsonValueKind.String)
                            {
                                sNextToken = jeNextToken.GetString();
                            }
                        }
                        if (jeResultRoot.TryGetProperty("items", out JsonElement jeItems))
                        {
                            // The count feeds only the progress callback. Three pages of 20, 20
                            // and 7 items make the callback receive 20, 40 and 47.
                            iCount += jeItems.GetArrayLength();
                        }

                    }
                    if (!string.IsNullOrWhiteSpace(sNextToken))
                    {
                        // The old pageToken is removed before adding, because
                        // NameValueCollection.Add on an existing key appends. The query would
                        // otherwise carry both tokens joined by a comma.
                        if (_param.AllKeys.Contains("pageToken"))
                        {
                            _param.Remove("pageToken");
                        }
                        _param.Add("pageToken", sNextToken);
                    }
                }
                // Called after every pass, even a failed one, with the items counted so far.
                _progress?.Invoke(iCount);
            } while (!string.IsNullOrWhiteSpace(sNextToken));

            // Second phase: each stored body is parsed again. Bodies that fail to parse or have no
            // items array are skipped, and entries without an asin property are dropped.
            if (lstJson.Count > 0)
            {
                foreach (var j in lstJson)
                {
                    JsonDocument jdResult = null;
                    try
                    {
                        jdResult = JsonDocument.Parse(j);
                    }
                    catch { }

                    if (jdResult != null)
                    {
                        JsonElement jeResultRoot = jdResult.RootElement;
                        if (jeResultRoot.TryGetProperty("items", out JsonElement jeItems))
                        {
                            if (jeItems.ValueKind == JsonValueKind.Array && jeItems.GetArrayLength() > 0)
                            {
                                foreach (var jeItem in jeItems.EnumerateArray())
                                {
                                    if (jeItem.TryGetProperty("asin", out JsonElement jeASIN))
                                    {
                                        // JSON keeps the whole item text. The ASIN is uppercased,
                                        // so lower-case values from the response still yield
                                        // upper-case keys.
                                        var tmp = new AmazonCatalogItem()
                                        {
                                            JSON = jeItem.ToString(),
                                            ASIN = jeASIN.GetString().ToUpper()
                                        };

                                        // 属性リストを作成
                                        if (jeItem.TryGetProperty("attributes", out JsonElement jeAttributes))
                                        {
                                            // Weight is normalised to kilograms from the first
                                            // array entry only, with the unit matched in lower
                                            // case. Worked numbers: 250 grams becomes 0.25, and 2
                                            // pounds becomes 2 × 0.45 = 0.90. Any other unit
                                            // leaves item_weight unchanged.
                                            if (jeAttributes.TryGetProperty("item_weight", out JsonElement jeItemWeight) && jeItemWeight.ValueKind == JsonValueKind.Array && jeItemWeight.GetArrayLength() > 0 && jeItemWeight[0].TryGetProperty("unit", out JsonElement jeItemWeightUnit) && jeItemWeight[0].TryGetProperty("value", out JsonElement jeItemWeightValue))
                                            {
                                                switch (jeItemWeightUnit.GetString().ToLower())
                                                {
                                                    case "kilograms": tmp.item_weight = jeItemWeightValue.GetDecimal(); break;
                                                    case "grams": tmp.item_weight = jeItemWeightValue.GetDecimal() / 1000; break;
                                                    case "pounds": tmp.item_weight = jeItemWeightValue.GetDecimal() * 0.45M; break;
                                                    default: break;
                                                }
                                            }
                                            // Package weight follows the same kilogram rules into
                                            // package_weight; for example, 1500 grams becomes 1.5.
                                            if (jeAttributes.TryGetProperty("item_package_weight", out JsonElement jePackageWeight) && jePackageWeight.ValueKind == JsonValueKind.Array && jePackageWeight.GetArrayLength() > 0 && jePackageWeight[0].TryGetProperty("unit", out JsonElement jePackageWeightUnit) && jePackageWeight[0].TryGetProperty("value", out JsonElement jePackageWeightValue))
                                            {
                                                switch (jePackageWeightUnit.GetString().ToLower())
                                                {
                                                    case "kilograms": tmp.package_weight = jePackageWeightValue.GetDecimal(); break;
                                                    case "grams": tmp.package_weight = jePackageWeightValue.GetDecimal() / 1000; break;
                                                    case "pounds": tmp.package_weight = jePackageWeightValue.GetDecimal() * 0.45M; break;
                                                    default: break;
                                                }
                                            }

                                            // Item dimensions are normalised to centimetres from
                                            // the first entry: 125 millimeters becomes 12.5, and 4
                                            // inches becomes 4 × 2.54 = 10.16. Length, width and
                                            // height are read independently, so a missing side
                                            // leaves only that field unset.
                                            if (jeAttributes.TryGetProperty("item_dimensions", out JsonElement jeItemDimensions) && jeItemDimensions.ValueKind == JsonValueKind.Array && jeItemDimensions.GetArrayLength() > 0)
                                            {
                                                if (jeItemDimensions[0].TryGetProperty("length", out JsonElement jeItemLength) && jeItemLength.TryGetProperty("unit", out JsonElement jeItemLengthUnit) && jeItemLength.TryGetProperty("value", out JsonElement jeItemLengthValue))
                                                {
                                                    switch (jeItemLengthUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.item_length = jeItemLengthValue.GetDecimal(); break;
                                                        case "millimeters": tmp.item_length = jeItemLengthValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.item_length = jeItemLengthValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                                if (jeItemDimensions[0].TryGetProperty("width", out JsonElement jeItemWidth) && jeItemWidth.TryGetProperty("unit", out JsonElement jeItemWidthUnit) && jeItemWidth.TryGetProperty("value", out JsonElement jeItemWidthValue))
                                                {
                                                    switch (jeItemWidthUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.item_width = jeItemWidthValue.GetDecimal(); break;
                                                        case "millimeters": tmp.item_width = jeItemWidthValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.item_width = jeItemWidthValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                                if (jeItemDimensions[0].TryGetProperty("height", out JsonElement jeItemHeight) && jeItemHeight.TryGetProperty("unit", out JsonElement jeItemHeightUnit) && jeItemHeight.TryGetProperty("value", out JsonElement jeItemHeightValue))
                                                {
                                                    switch (jeItemHeightUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.item_height = jeItemHeightValue.GetDecimal(); break;
                                                        case "millimeters": tmp.item_height = jeItemHeightValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.item_height = jeItemHeightValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                            }

                                            // Package dimensions use the same centimetre rules
                                            // into package_length, package_width and
                                            // package_height; for example, 30 millimeters becomes
                                            // 3.
                                            if (jeAttributes.TryGetProperty("item_package_dimensions", out JsonElement jePackageDimensions) && jePackageDimensions.ValueKind == JsonValueKind.Array && jePackageDimensions.GetArrayLength() > 0)
                                            {
                                                if (jePackageDimensions[0].TryGetProperty("length", out JsonElement jePackageLength) && jePackageLength.TryGetProperty("unit", out JsonElement jePackageLengthUnit) && jePackageLength.TryGetProperty("value", out JsonElement jePackageLengthValue))
                                                {
                                                    switch (jePackageLengthUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.package_length = jePackageLengthValue.GetDecimal(); break;
                                                        case "millimeters": tmp.package_length = jePackageLengthValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.package_length = jePackageLengthValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                                if (jePackageDimensions[0].TryGetProperty("width", out JsonElement jePackageWidth) && jePackageWidth.TryGetProperty("unit", out JsonElement jePackageWidthUnit) && jePackageWidth.TryGetProperty("value", out JsonElement jePackageWidthValue))
                                                {
                                                    switch (jePackageWidthUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.package_width = jePackageWidthValue.GetDecimal(); break;
                                                        case "millimeters": tmp.package_width = jePackageWidthValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.package_width = jePackageWidthValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                                if (jePackageDimensions[0].TryGetProperty("height", out JsonElement jePackageHeight) && jePackageHeight.TryGetProperty("unit", out JsonElement jePackageHeightUnit) && jePackageHeight.TryGetProperty("value", out JsonElement jePackageHeightValue))
                                                {
                                                    switch (jePackageHeightUnit.GetString().ToLower())
                                                    {
                                                        case "centimeters": tmp.package_height = jePackageHeightValue.GetDecimal(); break;
                                                        case "millimeters": tmp.package_height = jePackageHeightValue.GetDecimal() / 10; break;
                                                        case "inches": tmp.package_height = jePackageHeightValue.GetDecimal() * 2.54M; break;
                                                        default: break;
                                                    }
                                                }
                                            }

                                            // Only the value of the first product_description
                                            // entry is taken.
                                            if (jeAttributes.TryGetProperty("product_description", out JsonElement jeProductDescription) && jeProductDescription.ValueKind == JsonValueKind.Array && jeProductDescription.GetArrayLength() > 0 && jeProductDescription[0].TryGetProperty("value", out JsonElement jeProductDescriptionValue))
                                            {
                                                tmp.product_description = jeProductDescriptionValue.GetString();
                                            }

                                            // Every bullet_point entry that has a value is
                                            // appended in response order, and entries lacking
                                            // value are skipped.
                                            if (jeAttributes.TryGetProperty("bullet_point", out JsonElement jeBulletPoint) && jeBulletPoint.ValueKind == JsonValueKind.Array && jeBulletPoint.GetArrayLength() > 0)
                                            {
                                                foreach(var bp in jeBulletPoint.EnumerateArray())
                                                {
                                                    if (bp.TryGetProperty("value", out JsonElement jeBulletPointValue))
                                                    {
                                                        tmp.bullet_point.Add(jeBulletPointValue.GetString());
                                                    }
                                                }
                                            }

                                            // Identifiers from the attributes are collected with
                                            // their type uppercased, in response order.
                                            if (jeAttributes.TryGetProperty("externally_assigned_product_identifier", out JsonElement jeExternallyAssignedProductIdentifier))
                                            {
                                                if (jeExternallyAssignedProductIdentifier.ValueKind == JsonValueKind.Array && jeExternallyAssignedProductIdentifier.GetArrayLength() > 0)
                                                {
                                                    foreach (var p in jeExternallyAssignedProductIdentifier.EnumerateArray())
                                                    {
                                                        if (p.TryGetProperty("type", out JsonElement jeType) && p.TryGetProperty("value", out JsonElement jeValue))
                                                        {
                                                            tmp.Identifiers.Add(new AmazonIdentifier(jeType.GetString().ToUpper(), jeValue.GetString()));
                                                        }
                                                    }
                                                }
                                                // Duplicates are removed by grouping on type
                                                // concatenated with value and keeping the first of
                                                // each group. Entries ean/123 and EAN/123 therefore
                                                // collapse into one, because the type was uppercased
                                                // first.
                                                if (tmp.Identifiers.Count() > 1)
                                                {
                                                    tmp.Identifiers = new List<AmazonIdentifier>(tmp.Identifiers.GroupBy(i => i.type + i.value).Select(i => i.First()));
                                                }
                                            }

                                            // Every included_components value is appended in
                                            // response order.
                                            if (jeAttributes.TryGetProperty("included_components", out JsonElement jeIncludedComponents) && jeIncludedComponents.ValueKind == JsonValueKind.Array && jeIncludedComponents.GetArrayLength() > 0)
                                            {
                                                foreach (var p in jeIncludedComponents.EnumerateArray())
                                                {
                                                    if (p.TryGetProperty("value", out JsonElement jeIncludedComponentsValue))
                                                    {
                                                        tmp.included_components.Add(jeIncludedComponentsValue.GetString());
                                                    }
                                                }
                                            }

                                            // 定価 （list_price[0].value）
                                            if (jeAttributes.TryGetProperty("list_price", out JsonElement jeListPrice) && jeListPrice.ValueKind == JsonValueKind.Array && jeListPrice.GetArrayLength() > 0 && jeListPrice[0].TryGetProperty("value", out JsonElement jeListPriceValue))
                                            {
                                                // Only the numeric value of the first list_price
                                                // entry is read into list_price.
                                                tmp.list_price = jeListPriceValue.GetDecimal();
                                            }

                                            if (jeAttributes.TryGetProperty("model_name", out JsonElement jeModelName) && jeModelName.ValueKind == JsonValueKind.Array && jeModelName.GetArrayLength() > 0 && jeModelName[0].TryGetProperty("value", out JsonElement jeModelNameValue))
                                            {
                                                tmp.model_name = jeModelNameValue.GetString();
                                            }

                                            // セット販売品士数 （item_package_quantity[0].value）
                                            if (jeAttributes.TryGetProperty("item_package_quantity", out JsonElement jeItemPackageQuantity) && jeItemPackageQuantity.ValueKind == JsonValueKind.Array && jeItemPackageQuantity.GetArrayLength() > 0 && jeItemPackageQuantity[0].TryGetProperty("value", out JsonElement jeItemPackageQuantityValue))
                                            {
                                                // Read as a whole number with GetInt32. If it is
                                                // absent or 0, the packageQuantity from summaries is
                                                // used further down.
                                                tmp.item_package_quantity = jeItemPackageQuantityValue.GetInt32();
                                            }
                                            // ブランド （brand[0].value）
                                            if (jeAttributes.TryGetProperty("brand", out JsonElement jeBrand) && jeBrand.ValueKind == JsonValueKind.Array && jeBrand.GetArrayLength() > 0 && jeBrand[0].TryGetProperty("value", out JsonElement jeBrandValue))
                                            {
                                                // Values read from attributes take priority. The
                                                // summaries block below fills item_name, brand,
                                                // part_number, model_number, manufacturer, color,
                                                // size and style only while they are still null,
                                                // empty or whitespace.
                                                tmp.brand = jeBrandValue.GetString();
                                            }
                                            // 型番 （part_number[0].value）
                                            if (jeAttributes.TryGetProperty("part_number", out JsonElement jePartNumber) && jePartNumber.ValueKind == JsonValueKind.Array && jePartNumber.GetArrayLength() > 0 && jePartNumber[0].TryGetProperty("value", out JsonElement jePartNumberValue))
                                            {
                                                tmp.part_number = jePartNumberValue.GetString();
                                            }
                                            // 色 （color[0].value）
                                            if (jeAttributes.TryGetProperty("color", out JsonElement jeColor) && jeColor.ValueKind == JsonValueKind.Array && jeColor.GetArrayLength() > 0 && jeColor[0].TryGetProperty("value", out JsonElement jeColorValue))
                                            {
                                                tmp.color = jeColorValue.GetString();
                                            }
                                            // メーカー （manufacturer[0].value）
                                            if (jeAttributes.TryGetProperty("manufacturer", out JsonElement jeManufacturer) && jeManufacturer.ValueKind == JsonValueKind.Array && jeManufacturer.GetArrayLength() > 0 && jeManufacturer[0].TryGetProperty("value", out JsonElement jeManufacturerValue))
                                            {
                                                tmp.manufacturer = jeManufacturerValue.GetString();
                                            }
                                            // 型番 （model_number[0].value）
                                            if (jeAttributes.TryGetProperty("model_number", out JsonElement jeModelNumber) && jeModelNumber.ValueKind == JsonValueKind.Array && jeModelNumber.GetArrayLength() > 0 && jeModelNumber[0].TryGetProperty("value", out JsonElement jeModelNumberValue))
                                            {
                                                tmp.model_number = jeModelNumberValue.GetString();
                                            }
                                            // 商品名 （item_name[0].value）
                                            if (jeAttributes.TryGetProperty("item_name", out JsonElement jeItemName) && jeItemName.ValueKind == JsonValueKind.Array && jeItemName.GetArrayLength() > 0 && jeItemName[0].TryGetProperty("value", out JsonElement jeItemNameValue))
                                            {
                                                tmp.item_name = jeItemNameValue.GetString();
                                            }
                                            // サイズ （size[0].value）
                                            if (jeAttributes.TryGetProperty("size", out JsonElement jeSize) && jeSize.ValueKind == JsonValueKind.Array && jeSize.GetArrayLength() > 0 && jeSize[0].TryGetProperty("value", out JsonElement jeSizeValue))
                                            {
                                                tmp.size = jeSizeValue.GetString();
                                            }
                                            // style （style[0].value）
                                            if (jeAttributes.TryGetProperty("style", out JsonElement jeStyle) && jeStyle.ValueKind == JsonValueKind.Array && jeStyle.GetArrayLength() > 0 && jeStyle[0].TryGetProperty("value", out JsonElement jeStyleValue))
                                            {
                                                tmp.style = jeStyleValue.GetString();
                                            }
                                        }

                                        // displayGroupRanks are inserted at index 0, while
                                        // classificationRanks are appended. Display groups
                                        // therefore come first in reverse order: display ranks A
                                        // then B with classification C give B, A, C. A missing
                                        // rank is stored as 0, and with several salesRanks entries
                                        // the later display ranks move ahead of earlier ones.
                                        if (jeItem.TryGetProperty("salesRanks", out JsonElement jeSalesRanks) && jeSalesRanks.ValueKind == JsonValueKind.Array && jeSalesRanks.GetArrayLength() > 0)
                                        {
                                            foreach (var p in jeSalesRanks.EnumerateArray())
                                            {
                                                if (p.TryGetProperty("displayGroupRanks", out JsonElement jeDisplayGroupRanks) && jeDisplayGroupRanks.ValueKind == JsonValueKind.Array && jeDisplayGroupRanks.GetArrayLength() > 0)
                                                {
                                                    foreach (var q in jeDisplayGroupRanks.EnumerateArray())
                                                    {
                                                        if (q.TryGetProperty("title", out JsonElement jeTitle))
                                                        {
                                                            if (q.TryGetProperty("rank", out JsonElement jeRank))
                                                            {
                                                                tmp.browseClassification.Insert(0,new AmazonBrowseClassification() { title = jeTitle.GetString(), rank = jeRank.GetInt32() });
                                                            }
                                                            else
                                                            {
                                                                tmp.browseClassification.Insert(0, new AmazonBrowseClassification() { title = jeTitle.GetString(), rank = 0 });
                                                            }
                                                        }
                                                    }
                                                }
                                                if (p.TryGetProperty("classificationRanks", out JsonElement jeClassificationRanks) && jeClassificationRanks.ValueKind == JsonValueKind.Array && jeClassificationRanks.GetArrayLength() > 0)
                                                {
                                                    foreach (var q in jeClassificationRanks.EnumerateArray())
                                                    {
                                                        if (q.TryGetProperty("title", out JsonElement jeTitle))
                                                        {
                                                            if (q.TryGetProperty("rank", out JsonElement jeRank))
                                                            {
                                                                tmp.browseClassification.Add(new AmazonBrowseClassification() { title = jeTitle.GetString(), rank = jeRank.GetInt32() });
                                                            }
                                                            else
                                                            {
                                                                tmp.browseClassification.Add(new AmazonBrowseClassification() { title = jeTitle.GetString(), rank = 0 });
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }

                                        // Identifiers from every marketplace entry are flattened
                                        // into the same list as the attribute identifiers, with
                                        // types uppercased. The deduplication below runs over both
                                        // sources together, and because attribute entries were
                                        // added first they win ties.
                                        if (jeItem.TryGetProperty("identifiers", out JsonElement jeIdentifiers))
                                        {
                                            if (jeIdentifiers.ValueKind == JsonValueKind.Array && jeIdentifiers.GetArrayLength() > 0)
                                            {
                                                foreach (var jeMarketplaceIdentifier in jeIdentifiers.EnumerateArray())
                                                {
                                                    if (jeMarketplaceIdentifier.TryGetProperty("identifiers", out JsonElement jeIdentifier) && jeIdentifier.ValueKind == JsonValueKind.Array && jeIdentifier.GetArrayLength() > 0)
                                                    {
                                                        foreach (var jeValue in jeIdentifier.EnumerateArray())
                                                        {
                                                            if (jeValue.TryGetProperty("identifierType", out JsonElement jeType) && jeValue.TryGetProperty("identifier", out JsonElement jeIdentifierValue))
                                                            {
                                                                tmp.Identifiers.Add(new AmazonIdentifier(jeType.GetString().ToUpper(), jeIdentifierValue.GetString()));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            if (tmp.Identifiers.Count() > 1)
                                            {
                                                tmp.Identifiers = new List<AmazonIdentifier>(tmp.Identifiers.GroupBy(i => i.type + i.value).Select(i => i.First()));
                                            }
                                        }

                                        // An image is kept only when both variant and link exist.
                                        // Height and width are copied only when present.
                                        if (jeItem.TryGetProperty("images", out JsonElement jeImages))
                                        {
                                            if (jeImages.ValueKind == JsonValueKind.Array && jeImages.GetArrayLength() > 0)
                                            {
                                                foreach (var jeImage in jeImages.EnumerateArray())
                                                {
                                                    if (jeImage.TryGetProperty("images", out JsonElement jeValue) && jeValue.ValueKind == JsonValueKind.Array && jeValue.GetArrayLength() > 0)
                                                    {
                                                        foreach (var jeVariant in jeValue.EnumerateArray())
                                                        {
                                                            AmazonImage amazonImage = null;
                                                            if (jeVariant.TryGetProperty("variant", out JsonElement jeVariantValue) && jeVariant.TryGetProperty("link", out JsonElement jeLink))
                                                            {
                                                                amazonImage = new AmazonImage(jeVariantValue.GetString(), jeLink.GetString());
                                                            }
                                                            if (amazonImage != null)
                                                            {
                                                                if (jeVariant.TryGetProperty("height", out JsonElement jeHeight))
                                                                {
                                                                    amazonImage.height = jeHeight.GetInt32();
                                                                }
                                                                if (jeVariant.TryGetProperty("width", out JsonElement jeWidth))
                                                                {
                                                                    amazonImage.width = jeWidth.GetInt32();
                                                                }
                                                                tmp.images.Add(amazonImage);
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                            // Sorting by height plus width in descending order,
                                            // then keeping the first of each variant, leaves the
                                            // largest image per variant. For example, MAIN at
                                            // 500×500 and MAIN at 75×75 sum to 1000 and 150, so
                                            // the 500×500 image stays. Groups keep the order of
                                            // first appearance after sorting.
                                            if (tmp.images.Count() > 1)
                                            {
                                                tmp.images = new List<AmazonImage>(tmp.images.OrderByDescending(i => (i.height + i.width)));
                                                tmp.images = new List<AmazonImage>(tmp.images.GroupBy(i => i.variant).Select(i => i.First()));
                                            }
                                        }

                                        // Only the first relationships entry and its first
                                        // relationship are read. Parent ASINs, child ASINs and
                                        // variation-theme attribute names are appended as given,
                                        // without uppercasing.
                                        if (jeItem.TryGetProperty("relationships", out JsonElement jeRelationships) && jeRelationships.ValueKind == JsonValueKind.Array && jeRelationships.GetArrayLength() > 0 && jeRelationships[0].TryGetProperty("relationships", out JsonElement jeRelationship) && jeRelationship.ValueKind == JsonValueKind.Array && jeRelationship.GetArrayLength() > 0)
                                        {
                                            if (jeRelationship[0].TryGetProperty("parentAsins", out JsonElement jeRelationshipParentAsins) && jeRelationshipParentAsins.ValueKind == JsonValueKind.Array && jeRelationshipParentAsins.GetArrayLength() > 0)
                                            {
                                                foreach (var p in jeRelationshipParentAsins.EnumerateArray())
                                                {
                                                    tmp.relationships.parentAsins.Add(p.GetString());
                                                }
                                            }
                                            if (jeRelationship[0].TryGetProperty("childAsins", out JsonElement jeRelationshipChildAsins) && jeRelationshipChildAsins.ValueKind == JsonValueKind.Array && jeRelationshipChildAsins.GetArrayLength() > 0)
                                            {
                                                foreach (var p in jeRelationshipChildAsins.EnumerateArray())
                                                {
                                                    tmp.relationships.childAsins.Add(p.GetString());
                                                }
                                            }
                                            if (jeRelationship[0].TryGetProperty("variationTheme", out JsonElement jeVariationTheme) && jeVariationTheme.TryGetProperty("attributes", out JsonElement jeVariationThemeAttributes) && jeVariationThemeAttributes.ValueKind == JsonValueKind.Array && jeVariationThemeAttributes.GetArrayLength() > 0)
                                            {
                                                foreach (var q in jeVariationThemeAttributes.EnumerateArray())
                                                {
                                                    tmp.relationships.attributes.Add(q.GetString());
                                                }
                                            }
                                        }

                                        // Only summaries[0] is read. adultProduct is taken as a
                                        // JSON boolean, and releaseDate is parsed by GetDateTime,
                                        // which expects an ISO 8601 date string.
                                        if (jeItem.TryGetProperty("summaries", out JsonElement jeSummaries) && jeSummaries.ValueKind == JsonValueKind.Array && jeSummaries.GetArrayLength() > 0)
                                        {
                                            if (jeSummaries[0].TryGetProperty("adultProduct", out JsonElement jeAdultProduct))
                                            {
                                                tmp.adultProduct = jeAdultProduct.GetBoolean();
                                            }

                                            if (jeSummaries[0].TryGetProperty("releaseDate", out JsonElement jeReleaseDate))
                                            {
                                                tmp.releaseDate = jeReleaseDate.GetDateTime();
                                            }

                                            if (string.IsNullOrWhiteSpace(tmp.item_name) && jeSummaries[0].TryGetProperty("itemName", out JsonElement jeItemName))
                                            {
                                                tmp.item_name = jeItemName.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.brand) && jeSummaries[0].TryGetProperty("brand", out JsonElement jeBrand))
                                            {
                                                tmp.brand = jeBrand.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.part_number) && jeSummaries[0].TryGetProperty("partNumber", out JsonElement jePartNumber))
                                            {
                                                tmp.part_number = jePartNumber.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.model_number) && jeSummaries[0].TryGetProperty("modelNumber", out JsonElement jeModelNumber))
                                            {
                                                tmp.model_number = jeModelNumber.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.manufacturer) && jeSummaries[0].TryGetProperty("manufacturer", out JsonElement jeManufacturer))
                                            {
                                                tmp.manufacturer = jeManufacturer.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.color) && jeSummaries[0].TryGetProperty("color", out JsonElement jeColor))
                                            {
                                                tmp.color = jeColor.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.size) && jeSummaries[0].TryGetProperty("size", out JsonElement jeSize))
                                            {
                                                tmp.size = jeSize.GetString();
                                            }
                                            if (string.IsNullOrWhiteSpace(tmp.style) && jeSummaries[0].TryGetProperty("style", out JsonElement jeStyle))
                                            {
                                                tmp.style = jeStyle.GetString();
                                            }

                                            // セット数
                                            if (tmp.item_package_quantity == 0 && jeSummaries[0].TryGetProperty("packageQuantity", out JsonElement jePackageQuantity))
                                            {
                                                // Used only when attributes left
                                                // item_package_quantity at 0.
                                                tmp.item_package_quantity = jePackageQuantity.GetInt32();
                                            }

                                            // The summary's browseClassification displayName is
                                            // used only when salesRanks produced no entries. It is
                                            // stored with rank 0.
                                            if (tmp.browseClassification.Count() == 0 && jeSummaries[0].TryGetProperty("browseClassification", out JsonElement jeBrowseClassification) && jeBrowseClassification.TryGetProperty("displayName", out JsonElement jeDisplayName))
                                            {
                                                tmp.browseClassification.Add(new AmazonBrowseClassification() { title = jeDisplayName.GetString(), rank = 0 });
                                            }
                                        }

                                        // One object is added per items entry, with no merging.
                                        // The same ASIN returned on two pages, or for two
                                        // identifier groups, appears twice in the result.
                                        lstAmazonCatalogItem.Add(tmp);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return lstAmazonCatalogItem;
        }

        /// <summary>
        /// 新品の出品者情報を取得
        /// </summary>
        /// <param name="_asin">ASIN</param>
        /// <param name="_itemcondition">状態(new,used,collectible)</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonItemOffers>> GetItemOfferFromASIN(string _asin, string _itemcondition = "New", Action<int> _progress = null)
        {
            // The single ASIN is wrapped in a one-element list. The condition string, "New" by
            // default, is forwarded unchanged as ItemCondition in the batch request.
            return await GetItemOfferFromASIN(new List<string>() { _asin }, _itemcondition, _progress);
        }

        /// <summary>
        /// 新品の出品者情報を取得
        /// </summary>
        /// <param name="_asins">ASIN</param>
        /// <param name="_itemcondition">状態(new,used,collectible)</param>
        /// <param name="_progress">進捗</param>
        /// <returns></returns>
        public async Task<List<AmazonItemOffers>> GetItemOfferFromASIN(List<string> _asins, string _itemcondition = "New", Action<int> _progress = null)
        {
            var lstAmazonItemOffer = new List<AmazonItemOffers>();

            int iCount = 0;
            foreach (var c in _asins.Chunks(20))
            {
                // Each group from Chunks(20) becomes one batch body: a requests array holding one
                // GET entry per ASIN. Each entry has its uri built by inserting the ASIN into the
                // offers path, plus MarketplaceId and ItemCondition. Two ASINs yield
                // {"requests":[{...},{...}]} with two entries.
                var ja = new JsonArray();
                foreach (var asin in c)
                {
                    ja.Add(new JsonObject()
                    {
                        { "uri", $"/products/pricing/v0/items/{asin}/offers"},
                        { "method", "GET"},
                        { "MarketplaceId", MarketplaceId},
                        { "ItemCondition", _itemcondition},
                    });
                }
                var jo = new JsonObject()
                {
                    { "requests", ja}
                };
                var json = JsonSerializer.Serialize(jo);
                var p = new NameValueCollection();
                // Stored under the key json, so Request sends it as the raw JSON body of the POST.
                // Progress then receives the running count of ASINs sent, not offers found.
                p.Add("json", json);
                lstAmazonItemOffer.AddRange(await CallGetItemOffersBatch(p));
                iCount += c.Count();
                _progress?.Invoke(iCount);
            }

            return lstAmazonItemOffer;
        }

        /// <summary>
        /// getItemOffersBatchのコール
        /// </summary>
        /// <param name="_param">パラメータ</param>
        /// <returns></returns>
        private async Task<List<AmazonItemOffers>> CallGetItemOffersBatch(NameValueCollection _param)
        {
            // One batch call with no paging. The result holds one AmazonItemOffers per response
            // whose body.payload contains an ASIN, in the server's order. Responses without that
            // payload produce no entry.
            var lstAmazonItemOffer = new List<AmazonItemOffers>();
            var r = await getItemOffersBatch(_param);
            if (r.Item1 == true)
            {
                JsonDocument jdResult = null;
                try
                {
                    jdResult = JsonDocument.Parse(r.Item3);
                }
                catch { }

                if (jdResult != null)
                {
                    JsonElement jeResultRoot = jdResult.RootElement;
                    if (jeResultRoot.TryGetProperty("responses", out JsonElement jeResponses) && jeResponses.ValueKind == JsonValueKind.Array)
                    {
                        if (jeResponses.GetArrayLength() > 0)
                        {
                            foreach (var jeResponse in jeResponses.EnumerateArray())
                            {
                                if (jeResponse.TryGetProperty("body", out JsonElement jeBody) && jeBody.TryGetProperty("payload", out JsonElement jePayload) && jePayload.TryGetProperty("ASIN", out JsonElement jeASIN))
                                {
                                    // スキーマがひどすぎるので、一個ずつ対応

                                    var tmp = new AmazonItemOffers()
                                    {
                                        JSON = jePayload.ToString(),
                                        ASIN = jeASIN.GetString().ToUpper()
                                    };

                                    if (jePayload.TryGetProperty("ItemCondition", out JsonElement jeItemCondition))
                                    {
                                        // ItemCondition comes from the payload, not from the
                                        // condition sent. The offer-count step below depends on
                                        // it.
                                        tmp.ItemCondition = jeItemCondition.GetString();
                                    }

                                    if (jePayload.TryGetProperty("Summary", out JsonElement jeSummary))
                                    {
                                        // OfferCount sums every NumberOfOffers entry whose
                                        // condition equals ItemCondition, compared by ToUpper. For
                                        // example, ItemCondition New with entries new/1, new/3 and
                                        // used/2 gives 1 + 3 = 4. It is left untouched when
                                        // ItemCondition is missing or blank.
                                        if (!string.IsNullOrWhiteSpace(tmp.ItemCondition))
                                        {
                                            if (jeSummary.TryGetProperty("NumberOfOffers", out JsonElement jeNumberOfOffers) && jeNumberOfOffers.ValueKind == JsonValueKind.Array && jeNumberOfOffers.GetArrayLength() > 0)
                                            {
                                                foreach (var jeNumberOffer in jeNumberOfOffers.EnumerateArray())
                                                {
                                                    if (jeNumberOffer.TryGetProperty("condition", out JsonElement jeCondition) && jeNumberOffer.TryGetProperty("OfferCount", out JsonElement jeOfferCount) && tmp.ItemCondition.ToUpper() == jeCondition.GetString().ToUpper())
                                                    {
                                                        tmp.OfferCount += jeOfferCount.GetInt32();
                                                    }
                                                }
                                            }
                                        }
                                        // Only the numeric Amount of Summary.ListPrice is read
                                        // into ListPrice.
                                        if (jeSummary.TryGetProperty("ListPrice", out JsonElement jeListPrice) && jeListPrice.TryGetProperty("Amount", out JsonElement jeAmount))
                                        {
                                            tmp.ListPrice = jeAmount.GetDecimal();
                                        }
                                    }

                                    if (jePayload.TryGetProperty("Offers", out JsonElement jeOffers) && jeOffers.ValueKind == JsonValueKind.Array && jeOffers.GetArrayLength() > 0)
                                    {
                                        foreach (var jeOffer in jeOffers.EnumerateArray())
                                        {
                                            // An offer needs a SellerId to be recorded. Every
                                            // other offer field below is optional and copied only
                                            // when present.
                                            if (jeOffer.TryGetProperty("SellerId", out JsonElement jeSellerId))
                                            {
                                                var tmp2 = new AmazonItemOffer(jeSellerId.GetString());

                                                // ListingPrice and Shipping each keep only their
                                                // Amount, as decimals.
                                                if (jeOffer.TryGetProperty("ListingPrice", out JsonElement jeListingPrice) && jeListingPrice.TryGetProperty("Amount", out JsonElement jeListingPriceAmount))
                                                {
                                                    tmp2.ListingPrice = jeListingPriceAmount.GetDecimal();
                                                }

                                                if (jeOffer.TryGetProperty("Shipping", out JsonElement jeShipping) && jeShipping.TryGetProperty("Amount", out JsonElement jeShippingAmount))
                                                {
                                                    tmp2.Shipping = jeShippingAmount.GetDecimal();
                                                }

                                                if (jeOffer.TryGetProperty("Points", out JsonElement jePoints) && jePoints.TryGetProperty("PointsNumber", out JsonElement jePointsNumber))
                                                {
                                                    tmp2.PointsNumber = jePointsNumber.GetDecimal();
                                                }

                                                // Each ShippingTime field is copied separately: the
                                                // hours are read as integers, availableDate is
                                                // parsed by GetDateTime, and availabilityType is
                                                // taken as a string.
                                                if (jeOffer.TryGetProperty("ShippingTime", out JsonElement jeShippingTime))
                                                {
                                                    if (jeShippingTime.TryGetProperty("maximumHours", out JsonElement jeMaximumHours))
                                                    {
                                                        tmp2.ShippingTime.maximumHours = jeMaximumHours.GetInt32();
                                                    }
                                                    if (jeShippingTime.TryGetProperty("minimumHours", out JsonElement jeMinimumHours))
                                                    {
                                                        tmp2.ShippingTime.minimumHours = jeMinimumHours.GetInt32();
                                                    }
                                                    if (jeShippingTime.TryGetProperty("availableDate", out JsonElement jeAvailableDate))
                                                    {
                                                        tmp2.ShippingTime.availableDate = jeAvailableDate.GetDateTime();
                                                    }
                                                    if (jeShippingTime.TryGetProperty("availabilityType", out JsonElement jeAvailabilityType))
                                                    {
                                                        tmp2.ShippingTime.availabilityType = jeAvailabilityType.GetString();
                                                    }
                                                }

                                                // Only the Country of ShipsFrom is kept.
                                                if (jeOffer.TryGetProperty("ShipsFrom", out JsonElement jeShipsFrom) && jeShipsFrom.TryGetProperty("Country", out JsonElement jeCountry))
                                                {
                                                    tmp2.ShipsFrom = jeCountry.GetString();
                                                }

                                                if (jeOffer.TryGetProperty("SubCondition", out JsonElement jeSubCondition))
                                                {
                                                    tmp2.SubCondition = jeSubCondition.GetString();
                                                }

                                                if (jeOffer.TryGetProperty("ConditionNotes", out JsonElement jeConditionNotes))
                                                {
                                                    tmp2.ConditionNotes = jeConditionNotes.GetString();
                                                }

                                                // IsPrime is read only from PrimeInformation.IsPrime
                                                // as a JSON boolean.
                                                if (jeOffer.TryGetProperty("PrimeInformation", out JsonElement jePrimeInformation) && jePrimeInformation.TryGetProperty("IsPrime", out JsonElement jeIsPrime))
                                                {
                                                    tmp2.IsPrime = jeIsPrime.GetBoolean();
                                                }

                                                if (jeOffer.TryGetProperty("IsFulfilledByAmazon", out JsonElement jeIsFulfilledByAmazon))
                                                {
                                                    tmp2.IsFulfilledByAmazon = jeIsFulfilledByAmazon.GetBoolean();
                                                }

                                                // FeedbackCount is read as an integer and
                                                // SellerPositiveFeedbackRating as a decimal. Each is
                                                // copied only when present.
                                                if (jeOffer.TryGetProperty("SellerFeedbackRating", out JsonElement jeSellerFeedbackRating))
                                                {
                                                    if (jeSellerFeedbackRating.TryGetProperty("FeedbackCount", out JsonElement jeFeedbackCount))
                                                    {
                                                        tmp2.FeedbackCount = jeFeedbackCount.GetInt32();
                                                    }
                                                    if (jeSellerFeedbackRating.TryGetProperty("SellerPositiveFeedbackRating", out JsonElement jeSellerPositiveFeedbackRating))
                                                    {
                                                        tmp2.SellerPositiveFeedbackRating = jeSellerPositiveFeedbackRating.GetDecimal();
                                                    }
                                                }

                                                tmp.Offers.Add(tmp2);
                                            }
                                        }
                                    }
                                    // The item is added even when no offer was recorded, so an
                                    // ASIN without listings still appears with whatever summary
                                    // data its payload had.
                                    lstAmazonItemOffer.Add(tmp);
                                }
                            }
                        }
                    }
                }
            }
            // An unsuccessful result below status 400, or an unparsable body, yields an empty list
            // rather than an exception.
            return lstAmazonItemOffer;
        }
    }
}
