/*
 * Runs YandexPaymentPlugin end to end against an in-memory host and a local PaymentServer. xUnit
 * creates a new instance for each test, so the constructor builds a fresh service, host and data
 * folder every time. The tests raise the host's notifications and then check three things: the
 * host's orders and messages, the service's order statuses, and the plug-in's data.json.
 * Settings.Default and Storage are reached statically and persist across tests, so the constructor
 * resets them first. A test that needs other settings overwrites them before calling Start.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.Loader;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using PaymentService;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.InMemory;
using Resto.Front.Api.YandexPaymentPlugin.Properties;
using Xunit;

namespace Resto.Front.Api.YandexPaymentPlugin.Tests
{
    /// <summary>
    /// Each job through YandexPaymentPlugin as the host creates it: the in-memory host raises the
    /// notifications and the stand-in service answers on a free loopback port.
    /// </summary>
    public sealed class PluginJobTests : IDisposable
    {
        /// <summary>
        /// The name of the one payment type the constructor offers;
        /// PaidOrderGetsOneQrPaymentOfItsTotal expects the payment the plug-in adds to carry it.
        /// </summary>
        private const string QrType = "QR код - Безналичная оплата";
        private readonly PaymentServer service;
        private readonly InMemoryHost host;
        /// <summary>
        /// Null until Start; RecordsInDataJsonAreReadAtStart sets it back to null after disposing
        /// it itself, so Dispose does not dispose it twice.
        /// </summary>
        private YandexPaymentPlugin plugin;

        public PluginJobTests()
        {
            // Binding to port 0 lets the system pick a free port; the listener is stopped at once
            // so that the PaymentServer's HttpListener can take that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var address = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            service = new PaymentServer(address, "YOUR_API_KEY");
            service.Start();
            // Each test starts from these values; a test that needs a wrong key or a longer
            // interval overwrites them before calling Start.
            Settings.Default["server"] = address;
            Settings.Default["api_key"] = "YOUR_API_KEY";
            Settings.Default["interval"] = TimeSpan.FromSeconds(1);
            // The plug-in's blocking web calls wait on pool threads; a few more keep its two timers from starving.
            ThreadPool.SetMinThreads(16, 16);
            // A new folder per test keeps one test's data.json from being read by another.
            host = new InMemoryHost(Path.Combine(Path.GetTempPath(), "YandexPaymentPluginTests", Guid.NewGuid().ToString("N")));
            host.PaymentTypes.Add(new PaymentType { Name = QrType });
            host.Install();
            // Clears records that an earlier test left in the static Storage.
            Storage.RemoveAllData();
        }

        public void Dispose()
        {
            plugin?.Dispose();
            // Frees the port; the service's orders are dropped with the instance.
            service.Stop();
        }

        private string DataJson => Path.Combine(host.GetDataStorageDirectoryPath(), "data.json");

        private void Start() => plugin = new YandexPaymentPlugin();

        /// <summary>
        /// Every order gets one product priced 100, so FullSum and ResultSum are 100. Passing an
        /// order lets a test use a subclass such as DeliveryOrder, and category stays null unless
        /// given, as for the excluded category "test".
        /// </summary>
        private Order NewOrder(int number, string category = null, Order order = null)
        {
            order = order ?? new Order();
            order.Number = number;
            order.FullSum = order.ResultSum = 100;
            order.Products.Add(new ProductItem { Product = new Product { Name = "Чай", Category = new Category { Name = category } }, Price = 100, ResultSum = 100 });
            host.Orders.Add(order);
            return order;
        }

        private static string ServiceOrderId(BillCheque cheque) => new Uri(cheque.AfterHeader.Element("qrcode").Value).Segments.Last();

        private string Bill(Order order) => ServiceOrderId(host.PrintBillCheque(order));

        /// <summary>The guest opens the QR order's deeplink.</summary>
        private static Task Pay(string id) => new HttpClient().GetStringAsync(new Uri(new Uri(Settings.Default.server), "pay/" + id));

        /// <summary>
        /// Puts a payment of the order's full sum straight into the order, bypassing any edit
        /// session, as if the cashier had chosen the QR type.
        /// </summary>
        private void AddQrPayment(Order order) => order.Payments.Add(new PaymentItem { Type = host.PaymentTypes[0], Sum = order.ResultSum });

        /// <summary>
        /// Checks up to 100 times, 100 ms apart (about 10 s in all), then evaluates once more so
        /// that the result reflects the last state.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (var i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        [Fact]
        public async Task StartSubscribesAndDisposeUnsubscribesStopsTimersAndSaves()
        {
            // data.json is deleted before Dispose, so finding the id in it afterwards proves that
            // Dispose saved it.
            var order = NewOrder(1);
            Start();
            var id = Bill(order);
            File.Delete(DataJson);
            plugin.Dispose();
            // After paying, the wait of 2.5 s spans more than two 1 s intervals. No payment
            // appearing then shows the timers stopped, and a null cheque shows the bill handler
            // was unsubscribed.
            await Pay(id);
            Thread.Sleep(2500);

            Assert.Empty(order.Payments);
            Assert.Null(host.PrintBillCheque(order));
            Assert.Contains(id, File.ReadAllText(DataJson));
        }

        [Fact]
        public void BillPrintsQrBlockAndStoresPendingRecordButNotForDeliveryOrExcludedCategory()
        {
            var order = NewOrder(1);
            var delivery = NewOrder(2, order: new DeliveryOrder());
            var excluded = NewOrder(3, "test");
            Start();

            // The two "left" lines come from the service's upper_text and lower_text, which are
            // built from the order number, total and currency that the plug-in sent.
            var cheque = host.PrintBillCheque(order);
            var id = ServiceOrderId(cheque);
            Assert.Equal(new[] { "Заказ №1", "К оплате 100 RUB" }, cheque.AfterHeader.Elements("left").Select(e => e.Value));
            Assert.Equal("PENDING", service.StatusOf(id));
            var record = Assert.Single(JsonConvert.DeserializeObject<List<YandexData>>(File.ReadAllText(DataJson)));
            Assert.Equal((order.Id, OrderStatusEnum.PENDING, id), (record.orderId, record.status, record.response.order_id));
            // A second print of the same order must give the same service id, so it reuses the
            // stored record rather than creating another QR order.
            Assert.Equal(id, Bill(order));
            Assert.Null(host.PrintBillCheque(delivery));
            Assert.Null(host.PrintBillCheque(excluded));
        }

        [Fact]
        public void ServiceErrorShowsItsMessageAndNoQrBlock()
        {
            Settings.Default["api_key"] = "wrong";
            var order = NewOrder(1);
            Start();

            Assert.Null(host.PrintBillCheque(order));
            Assert.Contains("Неверный ключ API", host.Warnings);
        }

        [Fact]
        public async Task PaidOrderGetsOneQrPaymentOfItsTotal()
        {
            var order = NewOrder(1);
            Start();
            await Pay(Bill(order));

            Assert.True(WaitFor(() => order.Payments.Count > 0));
            // After the first payment shows up, three more 1 s intervals pass before the check, so
            // a duplicate payment would be caught.
            Thread.Sleep(3000);
            var payment = Assert.Single(order.Payments);
            Assert.Equal((QrType, 100m), (payment.Type.Name, payment.Sum));
            Assert.Equal(new[] { "Успешно проведена оплата Yandex по заказу 1" }, host.NotificationMessages);
        }

        [Fact]
        public void OrderUnknownToServiceDropsItsRecord()
        {
            var order = NewOrder(1);
            Storage.AddData(new YandexData { orderId = order.Id, status = OrderStatusEnum.PENDING, response = new OrderResponse { order_id = "unknown" } });
            Start();

            Assert.True(WaitFor(() => Storage.GetData(order.Id) == null));
        }

        [Fact]
        public void NoConfiguredPaymentTypeWarnsOnceAndStopsPolling()
        {
            host.PaymentTypes.Clear();
            Start();

            Assert.True(WaitFor(() => host.Warnings.Contains("Не настроен тип оплаты")));
            // Waiting 1.5 s after the first warning covers at least one more interval, and Single
            // proves that no second warning came.
            Thread.Sleep(1500);
            Assert.Single(host.Warnings);
        }

        [Fact]
        public void PaymentScreenRemovesQrPaymentWithNoLiveRecord()
        {
            var stray = NewOrder(1);
            var billed = NewOrder(2);
            Start();
            // Only billed gets a record; stray has a QR payment but no record, so only its payment
            // is expected to be removed.
            Bill(billed);
            AddQrPayment(stray);
            AddQrPayment(billed);

            host.NavigateToPaymentScreen(stray);
            host.NavigateToPaymentScreen(billed);

            Assert.Empty(stray.Payments);
            Assert.Single(billed.Payments);
        }

        [Fact]
        public void ClosingReportsPaymentConfirmedWhenPaidByQrElseClosed()
        {
            var paid = NewOrder(1);
            var cash = NewOrder(2);
            Start();
            var paidId = Bill(paid);
            var cashId = Bill(cash);
            AddQrPayment(paid);

            host.CloseOrder(paid);
            host.CloseOrder(cash);

            Assert.Equal(("PAYMENT_CONFIRMED", "CLOSED"), (service.StatusOf(paidId), service.StatusOf(cashId)));
        }

        [Fact]
        public void CancelledBillIsReportedCanceled()
        {
            var order = NewOrder(1);
            Start();
            var id = Bill(order);

            host.CancelBill(order);

            Assert.Equal("CANCELED", service.StatusOf(id));
        }

        [Fact]
        public void DeletedOrderIsReportedCanceledAtOnce()
        {
            // A one-minute interval keeps the timer from sending anything within the test, so
            // CANCELED must come from the delete notification itself.
            Settings.Default["interval"] = TimeSpan.FromMinutes(1);
            var order = NewOrder(1);
            Start();
            var id = Bill(order);

            host.DeleteOrder(order);

            Assert.Equal("CANCELED", service.StatusOf(id));
        }

        [Fact]
        public void FailedReportIsResentByStateTimer()
        {
            var order = NewOrder(1);
            Start();
            var id = Bill(order);
            // Stop keeps the service's orders, so the report from CloseOrder fails while the QR
            // order stays PENDING until the service starts again.
            service.Stop();
            host.CloseOrder(order);
            Assert.Equal("PENDING", service.StatusOf(id));
            service.Start();

            Assert.True(WaitFor(() => service.StatusOf(id) == "CLOSED"));
        }

        [Fact]
        public void NewCafeSessionDropsAllRecords()
        {
            var order = NewOrder(1);
            Start();
            Bill(order);

            host.OpenCafeSession();

            Assert.Null(Storage.GetData(order.Id));
            // The file must be rewritten as an empty list, not only cleared in memory.
            Assert.Equal("[]", File.ReadAllText(DataJson));
        }

        [Fact]
        public void RecordsInDataJsonAreReadAtStart()
        {
            var order = NewOrder(1);
            Start();
            var id = Bill(order);
            plugin.Dispose();
            plugin = null;

            // A fresh load of the plug-in's assembly, as at the host's next start, reads data.json anew.
            var context = new AssemblyLoadContext("next start", true);
            var assembly = context.LoadFromAssemblyPath(typeof(YandexPaymentPlugin).Assembly.Location);
            var settings = (ApplicationSettingsBase)assembly.GetType(typeof(Settings).FullName).GetProperty("Default").GetValue(null);
            // The copy's Settings.Default is a separate object, so the test's server address is
            // copied into it.
            settings["server"] = Settings.Default.server;
            // Disposing the fresh instance at the end of the using block keeps its timers from
            // outliving the test.
            using (var fresh = (IDisposable)Activator.CreateInstance(assembly.GetType(typeof(YandexPaymentPlugin).FullName)))
                host.CloseOrder(order);

            Assert.Equal("CLOSED", service.StatusOf(id));
        }
    }
}
