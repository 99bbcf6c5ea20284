# Stand-in: Amazon's Login with Amazon (LWA) token server and Selling Partner API server, in one process.
# It lets clsSellingPartner run here, where Amazon's hosts can't be reached. Every answer is computed
# from the request and data.json (one seller, a few catalog items, offers per ASIN).
# Usage: python3 stubs/spapi/server.py PORT   (PORT 0: a free port; the first line printed is the URL)
import hmac
import json
import os
import re
import secrets
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, parse_qsl, urlsplit

from botocore.auth import SigV4Auth
from botocore.awsrequest import AWSRequest
from botocore.credentials import Credentials

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "data.json"), encoding="utf-8") as f:
    DATA = json.load(f)
SELLER = DATA["seller"]
TOKENS = set()
AUTH = re.compile(r"AWS4-HMAC-SHA256 Credential=([^/]+)/(\d{8})/([^/]+)/([^/]+)/aws4_request, *SignedHeaders=([^,]+), *Signature=([0-9a-f]+)$")
OFFERS_URI = re.compile(r"^/products/pricing/v0/items/([^/]+)/offers$")


class Refused(Exception):
    def __init__(self, status, code, message):
        super().__init__(message)
        self.status, self.body = status, {"errors": [{"code": code, "message": message}]}


def token(form):
    if form.get("client_id") != SELLER["client_id"] or form.get("client_secret") != SELLER["client_secret"]:
        return 401, {"error": "invalid_client", "error_description": "Client authentication failed"}
    if form.get("grant_type") != "refresh_token" or form.get("refresh_token") != SELLER["refresh_token"]:
        return 400, {"error": "invalid_grant", "error_description": "The request has an invalid grant parameter : refresh_token"}
    access_token = "Atza|" + secrets.token_urlsafe(24)
    TOKENS.add(access_token)
    return 200, {"access_token": access_token, "refresh_token": SELLER["refresh_token"], "token_type": "bearer", "expires_in": 3600}


def verify(method, path, query, headers, body):
    if headers.get("x-amz-access-token") not in TOKENS:
        raise Refused(403, "Unauthorized", "The access token you provided is revoked, malformed or invalid.")
    m = AUTH.match(headers.get("authorization", ""))
    if not m or m.group(1) != SELLER["access_key_id"]:
        raise Refused(403, "InvalidSignature", "The Authorization header is missing or names an unknown access key.")
    key, date, region, service, signed, signature = m.groups()
    request = AWSRequest(method=method, url="http://" + headers.get("host", "") + path, data=body, params=query,
                         headers={name: headers.get(name, "") for name in signed.split(";")})
    request.context["timestamp"] = headers.get("x-amz-date", "")
    auth = SigV4Auth(Credentials(key, SELLER["secret_key"]), service, region)
    expected = auth.signature(auth.string_to_sign(request, auth.canonical_request(request)), request)
    if request.context["timestamp"][:8] != date or not hmac.compare_digest(expected, signature):
        raise Refused(403, "InvalidSignature", "The request signature we calculated does not match the signature you provided.")


def search_catalog_items(query):
    q = {k: v[-1] for k, v in parse_qs(query, keep_blank_values=True).items()}
    if not q.get("marketplaceIds"):
        raise Refused(400, "InvalidInput", "Missing required 'marketplaceIds'.")
    if q.get("keywords"):
        words = [w.lower() for w in re.split(r"[,\s]+", q["keywords"]) if w]
        matches = [i for i in DATA["items"]
                   if all(w in (i["summaries"][0].get("itemName", "") + " " + i["summaries"][0].get("brand", "")).lower() for w in words)]
    elif q.get("identifiers") and q.get("identifiersType") in ("ASIN", "EAN"):
        wanted = set(q["identifiers"].upper().split(","))
        if len(wanted) > 20:
            raise Refused(400, "InvalidInput", "At most 20 identifiers.")
        matches = [i for i in DATA["items"] if (i["asin"] in wanted if q["identifiersType"] == "ASIN" else
                   any(x["identifierType"] == "EAN" and x["identifier"] in wanted for m in i.get("identifiers", []) for x in m["identifiers"]))]
    else:
        raise Refused(400, "InvalidInput", "Either 'keywords' or 'identifiers' with 'identifiersType' ASIN or EAN is required.")
    size, start = int(q.get("pageSize", "10")), int(q.get("pageToken", "0"))
    if not 1 <= size <= 20 or start < 0:
        raise Refused(400, "InvalidInput", "Invalid 'pageSize' or 'pageToken'.")
    included = q.get("includedData", "summaries").split(",")
    items = [{k: v for k, v in i.items() if k == "asin" or k in included} for i in matches[start:start + size]]
    pagination = {"nextToken": str(start + size)} if start + size < len(matches) else {}
    return {"numberOfResults": len(matches), "pagination": pagination, "items": items}, "2.0"


def money(amount):
    return {"CurrencyCode": "JPY", "Amount": amount}


def item_offers(request):
    m = OFFERS_URI.match(request.get("uri", ""))
    asin, condition = (m.group(1).upper() if m else ""), request.get("ItemCondition", "New")
    echo = {"MarketplaceId": request.get("MarketplaceId"), "Asin": asin, "ItemCondition": condition}
    if asin not in DATA["offers"]:
        return {"status": {"statusCode": 404, "reasonPhrase": "Not Found"}, "request": echo,
                "body": {"errors": [{"code": "NotFound", "message": f"Item {asin} not found."}]}}
    data = DATA["offers"][asin]
    counts = {}
    for o in data["offers"]:
        channel = "Amazon" if o["IsFulfilledByAmazon"] else "Merchant"
        counts[(o["condition"], channel)] = counts.get((o["condition"], channel), 0) + 1
    offers = [{"SellerId": o["SellerId"], "SubCondition": o["SubCondition"], "ConditionNotes": o.get("ConditionNotes", ""),
               "ListingPrice": money(o["ListingPrice"]), "Shipping": money(o["Shipping"]),
               "Points": {"PointsNumber": o["Points"], "PointsMonetaryValue": money(o["Points"])},
               "ShippingTime": o["ShippingTime"], "ShipsFrom": {"Country": o["ShipsFrom"]},
               "PrimeInformation": {"IsPrime": o["IsPrime"], "IsNationalPrime": o["IsPrime"]},
               "IsFulfilledByAmazon": o["IsFulfilledByAmazon"],
               "SellerFeedbackRating": {"FeedbackCount": o["FeedbackCount"], "SellerPositiveFeedbackRating": o["SellerPositiveFeedbackRating"]}}
              for o in data["offers"] if o["condition"].lower() == condition.lower()]
    summary = {"TotalOfferCount": len(data["offers"]), "ListPrice": money(data["ListPrice"]),
               "NumberOfOffers": [{"condition": c, "fulfillmentChannel": ch, "OfferCount": n} for (c, ch), n in counts.items()]}
    payload = {"ASIN": asin, "marketplaceId": request.get("MarketplaceId"), "ItemCondition": condition, "status": "Success",
               "Identifier": {"ASIN": asin, "MarketplaceId": request.get("MarketplaceId"), "ItemCondition": condition},
               "Summary": summary, "Offers": offers}
    return {"status": {"statusCode": 200, "reasonPhrase": "OK"}, "request": echo, "body": {"payload": payload}}


def item_offers_batch(body):
    requests = json.loads(body or b"{}").get("requests", [])
    if not 1 <= len(requests) <= 20:
        raise Refused(400, "InvalidInput", "Between 1 and 20 requests.")
    return {"responses": [item_offers(r) for r in requests]}, "0.1"


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body, limit=None):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        if limit:
            self.send_header("x-amzn-RateLimit-Limit", limit)
        self.end_headers()
        self.wfile.write(data)

    def handle_any(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", "0")))
        if self.command == "POST" and url.path == "/auth/o2/token":
            return self.answer(*token({k: v[-1] for k, v in parse_qs(body.decode()).items()}))
        try:
            verify(self.command, url.path, parse_qsl(url.query, keep_blank_values=True),
                   {k.lower(): v for k, v in self.headers.items()}, body)
            if self.command == "GET" and url.path == "/catalog/2022-04-01/items":
                return self.answer(200, *search_catalog_items(url.query))
            if self.command == "POST" and url.path == "/batches/products/pricing/v0/itemOffers":
                return self.answer(200, *item_offers_batch(body))
            raise Refused(404, "NotFound", "Resource not found.")
        except Refused as e:
            return self.answer(e.status, e.body)
        except (ValueError, AttributeError, TypeError) as e:
            return self.answer(400, {"errors": [{"code": "InvalidInput", "message": str(e)}]})

    do_GET = do_POST = handle_any

    def log_message(self, *args):
        pass


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Handler)
    print(f"http://127.0.0.1:{server.server_port}", flush=True)
    server.serve_forever()
