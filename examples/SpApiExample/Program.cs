/*
 * Command-line sample for the selling-partner client. It builds the client from environment
 * variables, lets two optional variables replace its endpoints, then runs the one call named by
 * the first argument and prints the result. The remaining arguments are that call's input: joined
 * with spaces for keyword search, passed as a list for ASIN and EAN lookups, or read as a
 * condition followed by ASINs for offers. The exit code is 0 on success, 1 when the client throws
 * SellingPartnerException, and 2 for a missing or unknown command.
 */
using common.spapi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace SpApiExample
{
    internal class Program
    {
        /// <summary>
        /// SP-APIクライアントの使用例
        /// 使い方: token | check | keyword WORDS | asin ASIN... | ean EAN... | offers CONDITION ASIN...
        /// </summary>
        /// <param name="_args">コマンドと引数</param>
        /// <returns>終了コード</returns>
        static async Task<int> Main(string[] _args)
        {
            // Unset variables become empty strings through Env, so construction succeeds with
            // nothing configured and any problem shows only when a call runs.
            var sp = new clsSellingPartner(Env("SPAPI_CLIENT_ID"), Env("SPAPI_CLIENT_SECRET"), Env("SPAPI_ACCESS_KEY"), Env("SPAPI_SECRET_KEY"), Env("SPAPI_REFRESH_TOKEN"));
            // The default endpoint is kept only when the variable is unset; a variable set to an
            // empty string still replaces it, because ?? tests for null alone.
            sp.AuthEndpoint = Environment.GetEnvironmentVariable("SPAPI_AUTH_ENDPOINT") ?? sp.AuthEndpoint;
            sp.Endpoint = Environment.GetEnvironmentVariable("SPAPI_ENDPOINT") ?? sp.Endpoint;

            // With no arguments the command is empty and falls through to the usage branch.
            string sCommand = _args.Length > 0 ? _args[0] : "";
            var lstArgs = _args.Skip(1).ToList();
            // Shared by every lookup; each integer the client reports is printed on its own line.
            Action<int> progress = i => Console.WriteLine($"progress: {i}");
            try
            {
                switch (sCommand)
                {
                    case "token":
                        var rcToken = await sp.getAccessToken();
                        Console.WriteLine($"success: {rcToken.Item1} status: {rcToken.Item2}");
                        break;
                    case "check":
                        var rcCheck = await sp.Check();
                        Console.WriteLine($"success: {rcCheck.Item1} status: {rcCheck.Item2}");
                        break;
                    case "keyword":
                        PrintItems(await sp.SearchFromKeyword(string.Join(" ", lstArgs), _progress: progress));
                        break;
                    case "asin":
                        PrintItems(await sp.GetCatalogItemFromASIN(lstArgs, _progress: progress));
                        break;
                    case "ean":
                        PrintItems(await sp.GetCatalogItemFromEAN(lstArgs, _progress: progress));
                        break;
                    // The guard needs a condition plus at least one ASIN, so "offers new" alone
                    // prints usage and returns 2.
                    case "offers" when lstArgs.Count > 1:
                        // The client takes the ASIN list first and the condition second, the
                        // reverse of the command-line order.
                        PrintOffers(await sp.GetItemOfferFromASIN(lstArgs.Skip(1).ToList(), lstArgs[0], progress));
                        break;
                    default:
                        Console.Error.WriteLine("usage: token | check | keyword WORDS | asin ASIN... | ean EAN... | offers CONDITION ASIN...");
                        return 2;
                }
            }
            catch (SellingPartnerException ex)
            {
                // Only this exception type is handled; any other exception escapes Main.
                Console.WriteLine($"error: status {ex.Message}");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// 環境変数を取得する(未設定は空文字)
        /// </summary>
        static string Env(string _name)
        {
            return Environment.GetEnvironmentVariable(_name) ?? "";
        }

        /// <summary>
        /// カタログアイテムを表示する
        /// </summary>
        static void PrintItems(List<AmazonCatalogItem> _items)
        {
            foreach (var i in _items)
            {
                Console.WriteLine($"{i.ASIN} | {i.item_name} | {i.brand} | weight {i.item_weight}kg package {i.package_weight}kg"
                    + $" | size {i.item_length}x{i.item_width}x{i.item_height}cm package {i.package_length}x{i.package_width}x{i.package_height}cm"
                    + $" | ranks {string.Join(", ", i.browseClassification.Select(b => $"{b.title}:{b.rank}"))}"
                    + $" | ids {string.Join(", ", i.Identifiers.Select(d => $"{d.type}:{d.value}"))}");
            }
        }

        /// <summary>
        /// 出品者情報を表示する
        /// </summary>
        static void PrintOffers(List<AmazonItemOffers> _offers)
        {
            foreach (var o in _offers)
            {
                Console.WriteLine($"{o.ASIN} | {o.ItemCondition} | offers {o.OfferCount} | list price {o.ListPrice}");
                foreach (var s in o.Offers)
                {
                    Console.WriteLine($"  {s.SellerId} | price {s.ListingPrice} | shipping {s.Shipping} | points {s.PointsNumber} | prime {s.IsPrime} | fba {s.IsFulfilledByAmazon}");
                }
            }
        }
    }
}
