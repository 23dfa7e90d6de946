/*
 * Talks to the payment service over HTTP with JSON bodies. It creates an order and returns the
 * order response, polls statuses for a list of orders, and pushes a status change. Each public
 * method goes through Send, which builds the URL from the configured server, adds the API key,
 * language and optional idempotency headers, and retries failed attempts. A parsed reply with a
 * non-empty error code is shown as an operations warning, and every attempt uses TimeoutWebClient.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.YandexPaymentPlugin.Properties;
using Resto.Front.Api.V5;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace Resto.Front.Api.YandexPaymentPlugin
{
    public static class Yandex
    {
        /// <summary>
        /// Reuses the idempotency token of the order's last non-canceled stored record, so a
        /// repeated request for the same order carries the same token; a fresh Guid is made only
        /// when there is none. The token is returned through idempotency for the caller to store.
        /// Makes up to three attempts and returns null when there is no reply or the reply has an
        /// error code.
        /// </summary>
        public static OrderResponse GenerateQr(OrderSubmission order, Guid orderId, out string idempotency)
        {
            var oldId = Storage.GetData(orderId)?.idempotency;
            if (oldId == null)
                oldId = Guid.NewGuid().ToString();
            idempotency = oldId;
            var response = Send("/external/v1/orders", order, 3, "POST", idempotency);
            if (response == null || response.ToObject<ErrorResponse>() != null && !string.IsNullOrEmpty(response.ToObject<ErrorResponse>().code))
            {
                PluginContext.Operations.AddWarningMessage(response?.ToObject<ErrorResponse>()?.message ?? "Неизвестная ошибка", "Yandex");
                return null;
            }
            return response.ToObject<OrderResponse>();
        }

        /// <summary>
        /// Makes a single attempt, sending the given ids as order_ids.
        /// </summary>
        public static OrderStatusesResponse GetStates(List<string> orders)
        {
            var response = Send("/external/v1/orders/status/list", new OrderStatusesRequest() { order_ids = orders }, 1);
            if (response == null || response.ToObject<ErrorResponse>() != null && !string.IsNullOrEmpty(response.ToObject<ErrorResponse>().code))
            {
                PluginContext.Operations.AddWarningMessage(response?.ToObject<ErrorResponse>()?.message ?? "Неизвестная ошибка", "Yandex");
                return null;
            }
            return response.ToObject<OrderStatusesResponse>();

        }

        /// <summary>
        /// Returns false only when orderId is empty or no reply came back after all attempts. An
        /// error reply is logged and warned about but still returns true. Setting retry raises the
        /// attempts from 1 to 30.
        /// </summary>
        public static bool SetState(OrderStatusSubmission order, string orderId, bool retry = false)
        {
            if (string.IsNullOrEmpty(orderId)) return false;

            var response = Send("/external/v1/order/status?order_id=" + orderId, order, retry ? 30 : 1, "PUT");
            if (response == null) return false;
            if (response.ToObject<ErrorResponse>() != null && !string.IsNullOrEmpty(response.ToObject<ErrorResponse>().code))
            {
                PluginContext.Log.Info(response.ToObject<ErrorResponse>().code);
                PluginContext.Operations.AddWarningMessage(response.ToObject<ErrorResponse>()?.message ?? "Неизвестная ошибка", "Yandex");
                return true;
            }
            return true;
        }

        /// <summary>
        /// retries counts attempts and drops only when an attempt throws; the do-while makes at
        /// least one attempt even for zero. Success breaks out with the parsed body. Once attempts
        /// run out, the result is null unless an error body was read.
        /// </summary>
        private static JObject Send(string path, object request, int retries, string method = "POST", string idempotency = null)
        {
            JObject response = null;
            do
            {
                try
                {
                    // Trimming both sides joins a server value ending in "/" and a path starting
                    // with "/" with exactly one slash.
                    var url = Settings.Default.server.TrimEnd('/') + "/" + path.TrimStart('/');
                    PluginContext.Log.Info(url);
                    var data = JsonConvert.SerializeObject(request);
                    PluginContext.Log.Info(data + "\r\nIdempotency: " + idempotency);

                    var client = new TimeoutWebClient();
                    client.Encoding = Encoding.UTF8;
                    // The key and language are read from settings again on every attempt.
                    client.Headers.Add("X-YaTaxi-Api-Key", Settings.Default.api_key);
                    if (idempotency != null)
                        client.Headers.Add("X-Idempotency-Token", idempotency);
                    client.Headers.Add("Accept-Language", Settings.Default.language);
                    var result = client.UploadString(url, method, data);
                    PluginContext.Log.Info(result);
                    response = JObject.Parse(result);
                    break;

                }
                catch (Exception ex)
                {
                    PluginContext.Log.Error(ex.ToString());
                    retries -= 1;
                    // An HTTP 500 is retried after half a second. Any other HTTP error that has a
                    // body ends the loop and returns that body parsed as JSON, so callers can
                    // check its error code.
                    if (ex is WebException we)
                    {
                        if (we.Response is HttpWebResponse httpResponse && httpResponse.StatusCode == HttpStatusCode.InternalServerError)
                        {
                            we.Response.Close();
                            Thread.Sleep(500);
                            continue;
                        }
                        else if (we.Response != null)
                        {
                            var stream = we.Response.GetResponseStream();
                            if (stream != null)
                            {
                                using (var strReader = new StreamReader(stream))
                                {
                                    var result = strReader.ReadToEnd();
                                    PluginContext.Log.Info(result);
                                    response = JObject.Parse(result);
                                    break;
                                }
                            }
                            else
                            {
                                // Without a readable body, the attempt counts as failed and the
                                // loop tries again while attempts remain.
                                PluginContext.Log.Info(we.ToString());
                            }

                        }

                        continue;
                    }
                    else
                    {
                        PluginContext.Log.Error(ex.ToString());
                        continue;
                    }
                }
            } while (retries > 0);

            return response;
        }
    }

    public class TimeoutWebClient : WebClient
    {
        protected override WebRequest GetWebRequest(Uri uri)
        {
            WebRequest w = base.GetWebRequest(uri);
            // WebRequest.Timeout is in milliseconds, so each request gets half a second.
            w.Timeout = 500;
            return w;
        }
    }
}
