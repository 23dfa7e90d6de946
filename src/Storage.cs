/*
 * Keeps the plugin's per-order records in a static in-memory list, loaded once from data.json in
 * the plugin's data storage directory when the class is first used. Adding, removing, state
 * updates and queries all work on that list only. Nothing reaches disk until Save writes the whole
 * list back as JSON, so changes must be followed by Save to survive a restart.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.V5;

namespace Resto.Front.Api.YandexPaymentPlugin
{
    public static class Storage
    {
        /// <summary>
        /// The list may hold several records for one order id; lookups take the last match, so the
        /// order of addition matters.
        /// </summary>
        private static List<YandexData> data { get; set; }
        private static object lock_obj;

        /// <summary>
        /// A missing file and a file that deserializes to null both start with an empty list.
        /// </summary>
        static Storage()
        {
            lock_obj = new object();
            string path = Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json");
            if (!File.Exists(path))
            {
                data = new List<YandexData>();
            }
            else
            {
                data = JsonConvert.DeserializeObject<List<YandexData>>(File.ReadAllText(path));
                if (data == null)
                {
                    data = new List<YandexData>();
                }
            }

        }

        public static void AddData(YandexData item)
        {
            data.Add(item);
        }

        public static void RemoveData(Guid OrderId)
        {
            data.RemoveAll(a => a.orderId == OrderId);
        }

        /// <summary>
        /// The lock covers concurrent Save calls only; the methods that change or query the list do
        /// not take it.
        /// </summary>
        public static void Save()
        {
            lock (lock_obj)
                File.WriteAllText(Path.Combine(PluginContext.Integration.GetDataStorageDirectoryPath(), "data.json"), JsonConvert.SerializeObject(data));
        }

        internal static YandexData GetData(Guid OrderId)
        {
            // Canceled records are skipped, so this returns null when every record for the order
            // is canceled.
            return data.Where((a) => a.orderId == OrderId && a.status != OrderStatusEnum.CANCELED).LastOrDefault();
        }

        internal static List<YandexData> GetData(bool processed)
        {
            // Records whose processed flag is null match neither true nor false.
            return data.Where((a) => a.processed.HasValue && a.processed.Value == processed).ToList();
        }


        internal static List<YandexData> GetData(OrderStatusEnum status)
        {
            return data.Where((a) => a.status == status).ToList();
        }

        /// <summary>
        /// Clears memory only; the file keeps its old content until the next Save.
        /// </summary>
        internal static void RemoveAllData()
        {
            data = new List<YandexData>();
        }

        /// <summary>
        /// Updates only the last record for the order, whether canceled or not, and does nothing
        /// when there is none.
        /// </summary>
        internal static void SetState(Guid id, OrderStatusEnum status, string idempotency, bool processed = true)
        {
            var temp = data.Where((a) => a.orderId == id).LastOrDefault();
            if (temp != null)
            {
                temp.status = status;
                temp.processed = processed;
                temp.idempotency = idempotency;
            }
        }

        internal static void SetState(Guid id, OrderStatusEnum status, bool processed = true)
        {
            var temp = data.Where((a) => a.orderId == id).LastOrDefault();
            if (temp != null)
            {
                temp.status = status;
                temp.processed = processed;
            }
        }
    }
}
