/*
 * Reports CANCELED to the payment service when a bill is cancelled, for orders that have a stored
 * record, and saves the outcome in processed so state_callback can resend a failed report.
 */
using System;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;

namespace Resto.Front.Api.YandexPaymentPlugin
{
    public class OrderBillWatcher: IObserver<IOrder>
    {
        public void OnCompleted()
        {
            
        }

        public void OnError(Exception error)
        {
            PluginContext.Log.Error(error.ToString());
        }

        public void OnNext(IOrder value)
        {
            var data = Storage.GetData(value.Id);
            PluginContext.Log.InfoFormat("Bill is cancelled {0}, {1}", value.Id, data?.response.order_id);
            if (data == null)
            {
                PluginContext.Log.Info("data is null");
                return;
            }
            data.status = OrderStatusEnum.CANCELED;
            // processed is set to false before the call, so the in-memory record reads as an
            // unsent cancellation even if SetState throws before the line below runs.
            data.processed = false;
            var r = Yandex.SetState(new OrderStatusSubmission()
                {
                    status = OrderStatusEnum.CANCELED.ToString(),
                },
                data.response.order_id, false);
            data.status = OrderStatusEnum.CANCELED;
            data.processed = r;
                
            Storage.Save();
        }
    }
}
