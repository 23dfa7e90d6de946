/*
 * Defines the JSON shapes exchanged with the payment service, plus the local per-order record the
 * plugin keeps in Storage. OrderSubmission and OrderItem carry an order for QR generation.
 * OrderStatusSubmission and the OrderStatuses request and response carry status reports and polls.
 * YandexData links a POS order Guid to the service's reply, its last known status and whether that
 * status was acknowledged.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.YandexPaymentPlugin
{
    /// <summary>
    /// Callers fill status from OrderStatusEnum.ToString(), so it carries member names such as
    /// "CANCELED", not numbers.
    /// </summary>
    public class OrderStatusSubmission
    {
        public String status { get; set; }
    }

    public class OrderSubmission
    {
        public String restaurant_order_id { get; set; }
        public String total_price { get; set; }
        public String currency { get; set; }
        public List<OrderItem> items { get; set; }
        public String discount { get; set; }
    }

    public class OrderItem
    {
        public String product_id { get; set; }
        public String parent_product_id { get; set; }
        public String name { get; set; }
        public String quantity { get; set; }
        public String price_per_unit { get; set; }
        public String price_without_discount { get; set; }
        public String price_for_customer { get; set; }
        public String vat_percent { get; set; }
        public String vat_amount { get; set; }
        public String discount_amount { get; set; }
        public String discount_percent { get; set; }
        public String item_id { get; set; }
        public String parent_item_id { get; set; }
    }

    public class OrderStatusesResponse
    {
        public List<OrderStatus> order_statuses { get; set; }
        /// <summary>
        /// timer_callback passes this to TimeSpan.FromSeconds and uses the result as both the next
        /// polling delay and the period.
        /// </summary>
        public float retry_after { get; set; }
    }

    public class OrderStatusesRequest
    {
        public List<string> order_ids { get; set; }
    }


    public class OrderStatus
    {
        public string order_id { get; set; }
        public OrderStatusEnum status { get; set; }
    }

    public class OrderResponse
    {
        public String order_id { get; set; }
        public String upper_text { get; set; }
        public String deeplink { get; set; }
        public String lower_text { get; set; }
    }


    public class YandexData
    {
        public Guid orderId { get; set; }
        public OrderStatusEnum status { get; set; }
        public OrderResponse response { get; set; }
        /// <summary>
        /// Set to the result of the last status report. state_callback resends final statuses while
        /// this is false or null, but OrderBill resends an older record only when it is exactly
        /// false.
        /// </summary>
        public bool? processed { get; set; }
        public String idempotency { get; set; }
    }

    public class ErrorResponse
    {
        public String code { get; set; }
        public String message { get; set; }
    }

    /// <summary>
    /// Members are sent by name through ToString(), so renaming one changes the value sent to the
    /// service. NOT_FOUND is also what an unset status field holds.
    /// </summary>
    public enum OrderStatusEnum
    {
        NOT_FOUND = 0,
        PENDING = 1,
        CANCELED = 2,
        CLOSED = 3,
        PAID = 4,
        PAYMENT_CONFIRMED = 5,
        EXPIRED = 6
    }
}
