/*
 * Signs a RestSharp request with AWS Signature Version 4 for the execute-api service. Sign stamps
 * the date and host headers and builds the canonical request from the method, escaped path, sorted
 * query, sorted headers and a body hash. It hashes that into the string to sign, derives a key by
 * chained HMAC-SHA256, and sets the Authorization header. Only headers already on the request when
 * Sign runs are signed, so any header added or changed afterwards breaks the signature.
 */
using RestSharp;
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace common.spapi.signature
{
    /// <summary>
    /// AWS署名バージョン4
    /// </summary>
    public class AWSSigV4Signer
    {
        private const string sService = "execute-api";

        private AWSAuthenticationCredentials awsCredentials;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="_credentials">認証情報</param>
        public AWSSigV4Signer(AWSAuthenticationCredentials _credentials)
        {
            awsCredentials = _credentials;
        }

        /// <summary>
        /// リクエストに署名する
        /// </summary>
        /// <param name="_request">リクエスト</param>
        /// <param name="_host">ホスト</param>
        /// <returns></returns>
        public RestRequest Sign(RestRequest _request, string _host)
        {
            // One timestamp serves both the x-amz-date header and the credential scope, whose date
            // is its first eight characters, so the two always agree.
            string sDateTime = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
            string sDate = sDateTime.Substring(0, 8);
            _request.AddOrUpdateHeader("x-amz-date", sDateTime);
            _request.AddOrUpdateHeader("host", _host);

            // 正規リクエスト(名前と値はRFC 3986で大文字の16進にエンコード)
            string sPath = "/" + string.Join("/", (_request.Resource ?? "").Trim('/').Split('/').Select(s => Uri.EscapeDataString(s)));
            // Escaped names sort ordinally, with ties broken by value; with no query parameters
            // this line is empty.
            string sQuery = string.Join("&", _request.Parameters.Where(p => p.Type == ParameterType.QueryString)
                .Select(p => (name: Uri.EscapeDataString(p.Name), value: Uri.EscapeDataString(p.Value?.ToString() ?? "")))
                .OrderBy(p => p.name, StringComparer.Ordinal).ThenBy(p => p.value, StringComparer.Ordinal)
                .Select(p => p.name + "=" + p.value));
            // Names are lowercased and sorted, and values have runs of spaces collapsed and their
            // ends trimmed, so "a  b " is signed as "a b".
            var lstHeaders = _request.Parameters.Where(p => p.Type == ParameterType.HttpHeader)
                .Select(p => (name: p.Name.ToLowerInvariant(), value: string.Join(" ", (p.Value?.ToString() ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))))
                .OrderBy(p => p.name, StringComparer.Ordinal).ToList();
            string sSignedHeaders = string.Join(";", lstHeaders.Select(p => p.name));
            string sBody = _request.Parameters.FirstOrDefault(p => p.Type == ParameterType.RequestBody)?.Value?.ToString() ?? "";
            // Each header line ends in a newline and the join adds another, giving the blank line
            // that separates the headers from the signed-header list.
            string sCanonicalRequest = string.Join("\n", _request.Method.ToString().ToUpperInvariant(), sPath, sQuery,
                string.Concat(lstHeaders.Select(p => p.name + ":" + p.value + "\n")), sSignedHeaders, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sBody))));

            // 署名文字列と署名
            string sScope = $"{sDate}/{awsCredentials.Region}/{sService}/aws4_request";
            string sStringToSign = string.Join("\n", "AWS4-HMAC-SHA256", sDateTime, sScope, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(sCanonicalRequest))));
            byte[] bKey = Encoding.UTF8.GetBytes("AWS4" + awsCredentials.SecretKey);
            // Each HMAC result becomes the key for the next step.
            foreach (var s in new[] { sDate, awsCredentials.Region, sService, "aws4_request" })
            {
                bKey = HMACSHA256.HashData(bKey, Encoding.UTF8.GetBytes(s));
            }
            string sSignature = Convert.ToHexStringLower(HMACSHA256.HashData(bKey, Encoding.UTF8.GetBytes(sStringToSign)));

            _request.AddOrUpdateHeader("Authorization", $"AWS4-HMAC-SHA256 Credential={awsCredentials.AccessKeyId}/{sScope}, SignedHeaders={sSignedHeaders}, Signature={sSignature}");
            return _request;
        }
    }
}
