/*
 * Connects the POS front to a QR payment service. Printing a bill requests a QR code, prints it in
 * the bill header and stores a PENDING record. A polling timer asks the service about pending open
 * orders and adds the configured payment type for the full sum once an order is PAID. Printed
 * receipts and deleted or cancelled orders send final statuses back, and a second timer resends
 * any final status not yet acknowledged. Records are kept in Storage, saved after changes, and
 * cleared when a cafe session opens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Attributes;
using Resto.Front.Api.V5.Data.Cheques;
using Resto.Front.Api.V5.Data.Orders;
using Resto.Front.Api.V5.Data.Payments;
using Resto.Front.Api.V5.Extensions;
using Resto.Front.Api.V5.UI;
using Resto.Front.Api.YandexPaymentPlugin.Properties;


namespace Resto.Front.Api.YandexPaymentPlugin
{
    /// <summary>
    /// Besides the front notifications, the plugin observes OrderChanged itself through OnNext to
    /// catch deleted orders.
    /// </summary>
    [PluginLicenseModuleId(21016318)]
    public class YandexPaymentPlugin : IFrontPlugin, IDisposable, IObserver<IOrder>
    {
        /// <summary>
        /// Each subscription made in the constructor is pushed here, and Dispose releases them in
        /// reverse order.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        /// <summary>
        /// Drives timer_callback. After each poll that returns statuses, its period is replaced by
        /// the service's retry_after.
        /// </summary>
        private Timer timer;
        /// <summary>
        /// Runs state_callback at the configured interval for the plugin's whole lifetime.
        /// </summary>
        private Timer state_timer;

        /// <summary>
        /// Subscriptions are released before the timers stop, and Storage is saved last so changes
        /// made by earlier callbacks are persisted.
        /// </summary>
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }

            timer?.Dispose();
            state_timer?.Dispose();

            Storage.Save();
        }


        /// <summary>
        /// Both timers fire at once (due time zero) and then repeat at the configured interval, 10
        /// seconds by default. They run on thread-pool threads, so their callbacks can run at the
        /// same time as notification handlers that touch the same Storage records.
        /// </summary>
        public YandexPaymentPlugin()
        {
            this.subscriptions = new Stack<IDisposable>();
            PluginContext.Log.Info("YandexPaymentPlugin Initialization started.");

            this.subscriptions.Push(PluginContext.Notifications.SubscribeOnBillChequePrinting(OrderBill));
            this.subscriptions.Push(PluginContext.Notifications.SubscribeOnCashChequePrinting(CashChequePrinting));
            // Opening a new cafe session discards every stored record, whether pending or not.
            this.subscriptions.Push(PluginContext.Notifications.SubscribeOnCafeSessionOpening((a, b) =>
                {
                    Storage.RemoveAllData();
                    Storage.Save();
                }
            ));
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(this));
            this.subscriptions.Push(PluginContext.Notifications.OrderBillCancelled.Subscribe(new OrderBillWatcher()));

            this.timer = new Timer(timer_callback, null,
                TimeSpan.Zero, Settings.Default.interval);
            this.state_timer = new Timer(state_callback, null,
                TimeSpan.Zero, Settings.Default.interval);

            subscriptions.Push(PluginContext.Notifications.SubscribeOnNavigatingToPaymentScreen(PaymentScreen));


        }

        /// <summary>
        /// Before the payment screen opens, calls SetType with zero sums to remove the plugin's
        /// payment item when the order has no stored record or its record is CANCELED. If the
        /// payment type named in settings is missing, type?.Id is null, so no payment matches and
        /// nothing changes.
        /// </summary>
        public void PaymentScreen(IOrder order, IOperationService operations, IProgressBar pb)
        {
            try
            {
                PluginContext.Log.Info("Going to payment screen");

                var type = PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(a => a.Name == Settings.Default.payment_type);
                var data = Storage.GetData(order.Id);

                if (order.Payments.FirstOrDefault(
                        a => a.Type.Id == type?.Id) != null)
                {
                    PluginContext.Log.Info($"There is yandex payment type in order {order.Number}");
                    PluginContext.Log.Info(data == null ? "data - null" : JsonConvert.SerializeObject(data));

                    if (data == null || data.status == OrderStatusEnum.CANCELED)
                    {
                        PluginContext.Log.Info("Remove payment");
                        SetType(type, order.Id, 0, 0, 0, operations);
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// When a receipt prints, reports PAYMENT_CONFIRMED if the order holds the plugin's payment
        /// type, otherwise CLOSED. Orders without a stored reply are skipped. It always returns
        /// null, so the receipt itself is left unchanged.
        /// </summary>
        public CashCheque CashChequePrinting(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info($"CashChequePrinting {orderId}");
                var type = PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(a => a.Name == Settings.Default.payment_type);
                var order = PluginContext.Operations.GetOrderById(orderId);
                var data = Storage.GetData(orderId);
                if (data == null || data.response == null)
                {
                    return null;
                }
                OrderStatusEnum status = OrderStatusEnum.CLOSED;
                if (order.Payments.FirstOrDefault(
                        a => a.Type.Id == type?.Id) != null)
                {
                    status = OrderStatusEnum.PAYMENT_CONFIRMED;
                }

                var r = Yandex.SetState(new OrderStatusSubmission()
                    {
                        status = status.ToString()
                    },
                    data.response.order_id, false);

                PluginContext.Log.Info($"{orderId} - {r}");

                // Because the result is kept in processed, state_callback picks up a failed report
                // on a later tick.
                data.status = status;
                data.processed = r;
                Storage.Save();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            return null;
        }


        /// <summary>
        /// Resends each record whose final status (CLOSED, PAYMENT_CONFIRMED or CANCELED) is not
        /// yet acknowledged and leaves PENDING records to timer_callback. Storage is saved after
        /// each send, so an exception on a later record loses no earlier result.
        /// </summary>
        private void state_callback(object s)
        {
            try
            {
                foreach (YandexData data in Storage.GetData(false))
                {
                    if (data.processed != true && (data.status == OrderStatusEnum.CLOSED ||
                                                   data.status == OrderStatusEnum.PAYMENT_CONFIRMED ||
                                                   data.status == OrderStatusEnum.CANCELED))
                    {
                        var r = Yandex.SetState(new OrderStatusSubmission()
                            {
                                status = data.status.ToString()
                            },
                            data.response.order_id, false);
                        data.processed = r;
                        Storage.Save();
                    }
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Polls the service for records still PENDING whose POS order exists and is NotClosed,
        /// then acts on each returned status. PAID adds the payment, NOT_FOUND drops the record,
        /// and any other status is stored as the record's new status.
        /// </summary>
        private void timer_callback(object s)
        {
            try
            {
                var type = PluginContext.Operations.GetPaymentTypes()
                    .FirstOrDefault(a => a.Name == Settings.Default.payment_type);

                if (type == null)
                {
                    PluginContext.Log.Info("Не настроен тип оплаты");
                    PluginContext.Operations.AddWarningMessage("Не настроен тип оплаты", "Yandex");
                    // Moves the next tick about int.MaxValue milliseconds (roughly 24.8 days)
                    // away. This halts polling until the timer is changed again, while state_timer
                    // keeps running.
                    timer?.Change(int.MaxValue, int.MaxValue);

                    return;
                }


                var orders = Storage.GetData(OrderStatusEnum.PENDING)
                    .Where(a => a.status == OrderStatusEnum.PENDING)
                    .Where(a =>
                    {
                        var order = PluginContext.Operations.TryGetOrderById(a.orderId);
                        if (order == null) return false;
                        return order.Status == V5.Data.Orders.OrderStatus.NotClosed;
                    }).ToList();
                // Returning here keeps the timer's current period, which may be a retry_after set
                // by an earlier poll.
                if (orders.Count == 0)
                {
                    return;
                }

                var states = Yandex.GetStates(orders.Select(a => a.response.order_id).ToList());
                foreach (var state in states.order_statuses)
                {
                    if (state.status == OrderStatusEnum.PAID)
                    {
                        var data = orders.FirstOrDefault(a => a.response.order_id == state.order_id);
                        var order = PluginContext.Operations.GetOrderById(data.orderId);
                        if (order == null)
                        {
                            PluginContext.Log.Info($"Cant find order {state.order_id}");
                        }

                        try
                        {
                            // Skipping orders that already hold the payment stops repeated PAID
                            // answers on later polls from adding a second item. The record stays
                            // PENDING, so the order keeps being polled while it remains open.
                            if (order.Payments.FirstOrDefault(
                                    a => a.Type.Id == type.Id) != null)
                            {
                                continue;
                            }

                            PluginContext.Log.Info($"Yandex paid {state.order_id}");

                            // Sum, min and max are all the order's ResultSum, so the payment
                            // covers exactly the amount due; for example, 1250.00 for an order
                            // whose result is 1250.00.
                            SetType(type, order.Id, order.ResultSum, order.ResultSum, order.ResultSum,
                                PluginContext.Operations);
                            PluginContext.Operations.AddNotificationMessage(
                                $"Успешно проведена оплата Yandex по заказу {order.Number}", "Yandex",
                                TimeSpan.FromSeconds(10));
                        }
                        catch (Exception e)
                        {
                            // A failure here, such as an order locked by an open edit, is shown to
                            // staff. The record stays PENDING, so the payment is tried again on
                            // the next poll.
                            PluginContext.Operations.AddWarningMessage(
                                $"Невозможно добавить оплату Yandex. Возможно заказ {order.Number} заблокирован. " +
                                $"Пожалуйста, выйдите из режима редактирования заказа", "Yandex");
                            PluginContext.Log.Error(e.ToString());
                        }
                    }
                    else if (state.status == OrderStatusEnum.NOT_FOUND)
                    {
                        PluginContext.Log.Info("Order not found");
                        Storage.RemoveData(orders.FirstOrDefault(a => a.response.order_id == state.order_id).orderId);
                    }
                    else
                    {
                        // Storing a status other than PENDING takes the record out of the next
                        // poll's selection. A CLOSED, PAYMENT_CONFIRMED or CANCELED value is also
                        // reported back by state_callback, because processed is not true.
                        var data = orders.LastOrDefault(a => a.response.order_id == state.order_id);
                        data.status = state.status;
                        Storage.Save();
                    }
                }

                // The next poll waits retry_after seconds; for example, 2.5 gives a due time and
                // period of 2.5 seconds each.
                timer.Change(TimeSpan.FromSeconds(states.retry_after), TimeSpan.FromSeconds(states.retry_after));
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        /// <summary>
        /// Reconciles the order's first item of the given payment type with sum. An existing item
        /// is deleted when sum is 0, otherwise resized to sum with the given min and max. A missing
        /// item is added only when sum is nonzero, so sum 0 with no item does nothing. Edits are
        /// submitted under the credentials obtained from the configured pin.
        /// </summary>
        public static void SetType(IPaymentType type, Guid orderId, decimal sum, decimal min, decimal max,
            IOperationService operations)
        {
            var order = PluginContext.Operations.GetOrderById(orderId);
            var session = operations.CreateEditSession();

            var yandexItem = order.Payments.FirstOrDefault(
                    a => a.Type.Id == type.Id);

            if (yandexItem != null)
            {
                if (sum == 0)
                {
                    PluginContext.Log.InfoFormat("Delete type {0}", yandexItem.Type.Name);
                    session.DeleteExternalPaymentItem(yandexItem, order);
                }
                else
                {
                    PluginContext.Log.InfoFormat("Change type {0}", yandexItem.Type.Name);

                    session.ChangePaymentItemSum(sum, min, max, yandexItem, order);
                }


                operations.SubmitChanges(operations.AuthenticateByPin(Settings.Default.pin), session);

                return;
            }

            if (sum != 0)
            {
                PluginContext.Log.InfoFormat("add type {0}", type.Name);

                session.AddExternalPaymentItem(sum, true, null, type, order);
                operations.SubmitChanges(operations.AuthenticateByPin(Settings.Default.pin), session);
            }
        }

        /// <summary>
        /// Runs while a bill prints. Delivery orders and orders holding a product from a configured
        /// category are skipped; otherwise it asks the service for a QR code and returns it in the
        /// bill's AfterHeader. Returning null leaves the bill without plugin content.
        /// </summary>
        public BillCheque OrderBill(Guid orderId)
        {
            try
            {
                PluginContext.Log.Info($"Order bill for order {orderId}");
                var order = PluginContext.Operations.GetOrderById(orderId);
                if (order is IDeliveryOrder) return null;
                List<string> categories = new List<string>();
                foreach (var s in Settings.Default.categories)
                {
                    categories.Add(s);
                }

                foreach (var item in order.Items)
                {
                    if (item is IOrderProductItem itemProduct && itemProduct.Product.Category != null &&
                        itemProduct.Product.Category.Name != null &&
                        categories.Contains(itemProduct.Product.Category.Name))
                    {
                        PluginContext.Log.InfoFormat("Продукт {0} в категории {1}. QR код не печатаем", itemProduct.Product.Name, itemProduct.Product.Category.Name);
                        return null;
                    }
                }
                // GenerateQr also returns the idempotency key it used, and that key is stored with
                // the new record.
                var response = Yandex.GenerateQr(order.ToOrderSubmmission(), orderId,
                        out var idempotency);
                if (response != null)
                {
                    XElement doc = new XElement("doc");
                    doc.Add(new XElement("left", response.upper_text));
                    doc.Add(new XElement("np"));
                    XElement qr = new XElement("qrcode", response.deeplink);
                    qr.SetAttributeValue("size", "small");
                    doc.Add(qr);
                    doc.Add(new XElement("np"));
                    doc.Add(new XElement("left", response.lower_text));
                    // A record from an earlier print of this order is replaced. If its status
                    // report is still unsent, a background task calls SetState with a last
                    // argument of true until it succeeds. The task uses the captured record after
                    // that record has left Storage.
                    var data = Storage.GetData(orderId);
                    if (data != null)
                    {
                        PluginContext.Log.Info("Printing bill cheque");

                        Task.Run(() =>
                        {
                            if (data.processed == false)
                            {
                                var r = false;
                                do
                                {
                                    r = Yandex.SetState(new OrderStatusSubmission()
                                        {
                                            status = data.status.ToString()
                                        },
                                        data.response.order_id, true);
                                } while (!r);
                            }
                        });

                        Storage.RemoveData(data.orderId);
                    }

                    PluginContext.Log.Info($"Qr: {response}, idempotency: {idempotency}");
                    // The new record starts PENDING with processed unset, which brings it into
                    // timer_callback's polling.
                    Storage.AddData(new YandexData
                    {
                        orderId = orderId,
                        response = response,
                        status = OrderStatusEnum.PENDING,
                        idempotency = idempotency
                    });
                    

                    Storage.Save();

                    return new BillCheque() {AfterHeader = doc};
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }

            return null;
        }

        /// <summary>
        /// Handles deletions only; every other order change is ignored.
        /// </summary>
        public void OnNext(IOrder value)
        {
            if (value.Status == V5.Data.Orders.OrderStatus.Deleted)
            {
                PluginContext.Log.Info($"Order {value.Id} deleted");
                // The service's order id is read before the record is marked, since GetData skips
                // cancelled records. The cancelled state is stored with processed false so the
                // state timer still resends it if the call below fails.
                var order_id = Storage.GetData(value.Id)?.response.order_id;
                Storage.SetState(value.Id, OrderStatusEnum.CANCELED, null, false);
                var r = Yandex.SetState(new OrderStatusSubmission()
                    {
                        status = OrderStatusEnum.CANCELED.ToString()
                    },
                    order_id, false);
                // The second SetState records whether the service accepted the cancellation.
                Storage.SetState(value.Id, OrderStatusEnum.CANCELED, null, r);

                Storage.Save();
            }
        }

        /// <summary>
        /// Errors from the OrderChanged stream are dropped without logging, unlike in
        /// OrderBillWatcher.OnError.
        /// </summary>
        public void OnError(Exception error)
        {
        }

        public void OnCompleted()
        {
        }
    }
}
