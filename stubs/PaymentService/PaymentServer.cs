// Stand-in of the QR-payment web service (not the real service): keeps its QR orders in memory and
// answers the calls that src/Yandex.cs makes. An order stays PENDING until the guest opens its
// deeplink, which makes it PAID. Start: dotnet run --project stubs/PaymentService [-- URL [API_KEY]]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;

namespace PaymentService
{
    public class PaymentServer
    {
        private class QrOrder
        {
            public string Id;
            public string Status = "PENDING";
            public JsonObject Response;
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly string prefix;
        private readonly string apiKey;
        private readonly Dictionary<string, QrOrder> orders = new Dictionary<string, QrOrder>();
        private readonly Dictionary<string, QrOrder> byToken = new Dictionary<string, QrOrder>();

        public PaymentServer(string prefix, string apiKey)
        {
            this.prefix = prefix.TrimEnd('/') + "/";
            this.apiKey = apiKey;
            listener.Prefixes.Add(this.prefix);
        }

        public static void Main(string[] args)
        {
            var server = new PaymentServer(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/",
                args.Length > 1 ? args[1] : "YOUR_API_KEY");
            server.Start();
            Console.WriteLine($"Payment service stand-in on {server.prefix}; Ctrl+C stops it.");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try { context = listener.GetContext(); }
                    catch (Exception) { return; }
                    Handle(context);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Stops answering until Start is called again; the orders are kept.</summary>
        public void Stop() => listener.Stop();

        /// <summary>The current status of a QR order, or null when there is none.</summary>
        public string StatusOf(string orderId)
        {
            lock (orders)
                return orders.TryGetValue(orderId, out var order) ? order.Status : null;
        }

        private void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath;
            int code;
            string did;
            JsonNode answer;
            try
            {
                lock (orders)
                    (code, did, answer) = Route(request, path);
            }
            catch (Exception e)
            {
                (code, did, answer) = (400, "bad request: " + e.Message, Error("bad_request", e.Message));
            }
            Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}: {code} {did}");
            var body = Encoding.UTF8.GetBytes(answer?.ToJsonString() ?? did);
            try
            {
                context.Response.StatusCode = code;
                context.Response.ContentType = answer == null ? "text/plain; charset=utf-8" : "application/json; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine($"{request.HttpMethod} {request.Url.PathAndQuery}: answer not sent: {e.Message}");
            }
        }

        private (int, string, JsonNode) Route(HttpListenerRequest request, string path)
        {
            if (request.HttpMethod == "GET" && path.StartsWith("/pay/"))
                return Pay(path.Substring("/pay/".Length));
            if (request.Headers["X-YaTaxi-Api-Key"] != apiKey)
                return (401, "refused: wrong or missing api key", Error("unauthorized", "Неверный ключ API"));
            var body = JsonNode.Parse(new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd());
            if (request.HttpMethod == "POST" && path == "/external/v1/orders")
                return Create(body, request.Headers["X-Idempotency-Token"]);
            if (request.HttpMethod == "POST" && path == "/external/v1/orders/status/list")
            {
                var statuses = new JsonArray();
                foreach (var id in body["order_ids"].AsArray().Select(i => (string)i))
                    statuses.Add(new JsonObject { ["order_id"] = id, ["status"] = orders.TryGetValue(id, out var o) ? o.Status : "NOT_FOUND" });
                return (200, $"{statuses.Count} statuses", new JsonObject { ["order_statuses"] = statuses, ["retry_after"] = 2 });
            }
            if (request.HttpMethod == "PUT" && path == "/external/v1/order/status")
            {
                var id = request.QueryString["order_id"] ?? "";
                if (!orders.TryGetValue(id, out var order))
                    return (404, $"no order {id}", Error("not_found", $"Заказ {id} не найден"));
                order.Status = (string)body["status"];
                return (200, $"order {id} is {order.Status}", new JsonObject { ["order_id"] = id, ["status"] = order.Status });
            }
            return (404, "no such call", Error("not_found", $"{request.HttpMethod} {path} не поддерживается"));
        }

        private (int, string, JsonNode) Create(JsonNode submission, string token)
        {
            if (token != null && byToken.TryGetValue(token, out var known))
                return (200, $"same token, order {known.Id}", known.Response.DeepClone());
            var items = submission["items"] as JsonArray;
            var total = (string)submission["total_price"];
            if (items == null || items.Count == 0)
                return (400, "refused: no items", Error("invalid_request", "В заказе нет позиций"));
            if (!decimal.TryParse(total, NumberStyles.Number, CultureInfo.InvariantCulture, out _))
                return (400, "refused: total_price is no number", Error("invalid_request", "total_price не число"));
            var order = new QrOrder { Id = Guid.NewGuid().ToString("N") };
            order.Response = new JsonObject
            {
                ["order_id"] = order.Id,
                ["upper_text"] = $"Заказ №{(string)submission["restaurant_order_id"]}",
                ["deeplink"] = prefix + "pay/" + order.Id,
                ["lower_text"] = $"К оплате {total} {(string)submission["currency"]}"
            };
            orders[order.Id] = order;
            if (token != null)
                byToken[token] = order;
            return (200, $"created order {order.Id}", order.Response.DeepClone());
        }

        private (int, string, JsonNode) Pay(string id)
        {
            if (!orders.TryGetValue(id, out var order))
                return (404, $"no order {id}", null);
            if (order.Status == "PENDING")
                order.Status = "PAID";
            return (200, $"order {id} is {order.Status}", null);
        }

        private static JsonObject Error(string code, string message) =>
            new JsonObject { ["code"] = code, ["message"] = message };
    }
}
