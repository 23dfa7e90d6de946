/*
 * Converts a front-API order into an OrderSubmission whose money and quantity fields are all
 * dot-decimal strings. The one extension method walks the order's non-deleted items and builds a
 * flat list of OrderItem entries. Each modifier entry follows the entry it belongs to and points
 * back to it through parent ids. A final pass fills empty numeric fields with "0". Currency comes
 * from the plugin settings, and the order-level discount is the difference between the full and
 * result sums.
 */
using Resto.Front.Api.YandexPaymentPlugin.Properties;
using Resto.Front.Api.V5;
using Resto.Front.Api.V5.Data.Orders;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.YandexPaymentPlugin
{
    public static class Extension
    {
        /// <summary>
        /// Products, compound items and their modifiers each become OrderItem entries, and any
        /// other item type is only logged. Entries appear in the order's own item order, and each
        /// parent entry is followed directly by its modifiers, so a reader of items can rely on
        /// that sequence.
        /// </summary>
        public static OrderSubmission ToOrderSubmmission(this IOrder order)
        {
            var os = new OrderSubmission();
            os.currency = Settings.Default.currency;
            // "#.##" prints zero as an empty string and drops trailing zeros, so a zero discount
            // or total is replaced with "0" below; the Replace turns a comma decimal separator
            // from the current culture into a dot.
            os.discount = (order.FullSum - order.ResultSum).ToString("#.##").Replace(",", ".");
            if (string.IsNullOrEmpty(os.discount))
                os.discount = "0";
            os.total_price = order.ResultSum.ToString("#.##").Replace(",", ".");
            if (string.IsNullOrEmpty(os.total_price))
                os.total_price = "0";
            // The order's Number, not its Guid Id, is the identifier sent with the submission.
            os.restaurant_order_id = order.Number.ToString();
            // The list is created before the loop, so an order whose items are all skipped still
            // yields an empty list rather than null.
            os.items = new List<OrderItem>();
            foreach (var item in order.Items)
            {
                // Deleted items produce no entries, and their modifiers are skipped with them.
                if (item.Deleted)
                {
                    continue;
                }
                // A product becomes one entry followed by one entry for each assigned modifier.
                if (item is IOrderProductItem product_item)
                {
                    var product_entry = new OrderItem();
                    product_entry.product_id = product_item.Product.Id.ToString();
                    product_entry.item_id = product_item.Id.ToString();
                    product_entry.name = product_item.Product.Name;
                    // Amount goes through "#.##" like the prices, so it keeps at most two
                    // decimals: 1.5 gives "1.5" and 2 gives "2".
                    product_entry.quantity = product_item.Amount.ToString("#.##").Replace(",", ".");
                    // Price is per unit, the undiscounted total is Price times Amount, and the
                    // customer price is the item's ResultSum. Example: Price 120 and Amount 2 give
                    // 240, and a ResultSum of 216 gives discount_amount "24" and discount_percent
                    // "10".
                    decimal price_per_unit = product_item.Price;
                    decimal price_without_discount = product_item.Price * product_item.Amount;
                    decimal price_for_customer = product_item.ResultSum;
                    decimal vat_percent = product_item.TaxPercent ?? -1;

                    product_entry.price_per_unit = price_per_unit.ToString("#.##").Replace(",", ".");
                    product_entry.price_for_customer = price_for_customer.ToString("#.##").Replace(",", ".");
                    product_entry.price_without_discount = price_without_discount.ToString("#.##").Replace(",", ".");
                    product_entry.vat_percent = vat_percent.ToString("#.##").Replace(",", ".");
                    // Takes the VAT contained in a price that already includes it: rate times
                    // gross, divided by 100 plus the rate. Example: 20 percent on 120 gives 20 *
                    // 120 / 120 = 20.
                    product_entry.vat_amount = ((vat_percent * price_for_customer) / (100 + vat_percent)).ToString("#.##").Replace(",", ".");
                    product_entry.discount_amount = (price_without_discount - price_for_customer).ToString("#.##").Replace(",", ".");
                    // The guard avoids dividing by zero when the price or the amount is zero, such
                    // as for a free item.
                    if (price_without_discount != 0)
                        product_entry.discount_percent = (((100 * (price_without_discount - price_for_customer)) / price_without_discount)).ToString("#.##").Replace(",", "."); else
                        product_entry.discount_percent = "0";

                    // The product entry is added before its modifiers, so each modifier follows
                    // its parent in the list.
                    os.items.Add(product_entry);
                    // Modifier entries use the same formulas on the modifier's own Price, Amount
                    // and ResultSum. They carry the product's product id and item id as their
                    // parent ids.
                    foreach (var modifier in product_item.AssignedModifiers)
                    {
                        decimal modifier_price = modifier.Price;
                        decimal modifier_price_without_discount = modifier.Price * modifier.Amount;
                        decimal modifier_price_for_customer = modifier.ResultSum;
                        decimal modifier_vat_percent = modifier.TaxPercent ?? -1;

                        var modifier_entry = new OrderItem();
                        modifier_entry.name = modifier.Product.Name;
                        modifier_entry.product_id = modifier.Product.Id.ToString();
                        modifier_entry.item_id = modifier.Id.ToString();
                        modifier_entry.parent_product_id = product_item.Product.Id.ToString();
                        modifier_entry.parent_item_id = product_item.Id.ToString();
                        modifier_entry.quantity = modifier.Amount.ToString("#.##").Replace(",", ".");


                        modifier_entry.price_per_unit = modifier_price.ToString("#.##").Replace(",", ".");
                        modifier_entry.price_for_customer = modifier_price_for_customer.ToString("#.##").Replace(",", ".");
                        modifier_entry.price_without_discount = modifier_price_without_discount.ToString("#.##").Replace(",", ".");
                        modifier_entry.vat_percent = modifier_vat_percent.ToString("#.##").Replace(",", ".");
                        modifier_entry.vat_amount = ((modifier_vat_percent * modifier_price_for_customer) / (100 + modifier_vat_percent)).ToString("#.##").Replace(",", ".");
                        modifier_entry.discount_amount = (modifier_price_without_discount - modifier_price_for_customer).ToString("#.##").Replace(",", ".");
                        modifier_entry.discount_percent = modifier_price_without_discount == 0 ? "0" : ((100 * (modifier_price_without_discount - modifier_price_for_customer)) / modifier_price_without_discount).ToString("#.##").Replace(",", ".");
                        os.items.Add(modifier_entry);
                    }


                }
                else if (item is IOrderCompoundItem cmpd_item)
                {
                    // A compound item is emitted in this order: the primary component, that
                    // component's modifiers, the secondary component, its modifiers, and then the
                    // modifiers common to the whole item. Either component may be null and is then
                    // skipped along with its modifiers.
                    if (cmpd_item.PrimaryComponent != null)
                    {
                        decimal price_per_unit = cmpd_item.PrimaryComponent.Price;
                        // The component's unit price is multiplied by the compound item's Amount,
                        // not by any amount of the component itself. Example: Price 300 and Amount
                        // 2 give 600.
                        decimal price_without_discount = cmpd_item.PrimaryComponent.Price * cmpd_item.Amount;
                        // The customer price is set equal to the undiscounted total. Because of
                        // this, discount_amount formats empty and becomes "0" in the final pass,
                        // and VAT is worked out on the undiscounted total.
                        decimal price_for_customer = price_without_discount;
                        decimal vat_percent = cmpd_item.PrimaryComponent.TaxPercent ?? -1;
                        os.items.Add(new OrderItem()
                        {
                            name = cmpd_item.PrimaryComponent.Product.Name,
                            product_id = cmpd_item.PrimaryComponent.Product.Id.ToString(),
                            item_id = cmpd_item.PrimaryComponent.Id.ToString(),
                            quantity = cmpd_item.Amount.ToString("#.##").Replace(",", "."),
                            price_per_unit = price_per_unit.ToString("#.##").Replace(",", "."),
                            price_for_customer = price_for_customer.ToString("#.##").Replace(",", "."),
                            price_without_discount = price_without_discount.ToString("#.##").Replace(",", "."),
                            vat_percent = vat_percent.ToString("#.##").Replace(",", "."),
                            vat_amount = ((vat_percent * price_for_customer) / (100 + vat_percent)).ToString("#.##").Replace(",", "."),
                            discount_amount = (price_without_discount - price_for_customer).ToString("#.##").Replace(",", "."),
                            discount_percent = (price_without_discount == 0 ? "0" : (((100 * (price_without_discount - price_for_customer)) / price_without_discount)).ToString("#.##").Replace(",", "."))
                        });
                        if (cmpd_item.PrimaryComponent.Modifiers.Count > 0)
                        {
                            // Component modifiers name the component, not the compound item, as
                            // their parent. Their prices come from their own ResultSum, as for
                            // product modifiers.
                            foreach (var modifier in cmpd_item.PrimaryComponent.Modifiers)
                            {
                                decimal modifier_price = modifier.Price;
                                decimal modifier_price_without_discount = modifier.Price * modifier.Amount;
                                decimal modifier_price_for_customer = modifier.ResultSum;
                                decimal modifier_vat_percent = modifier.TaxPercent ?? -1;

                                os.items.Add(new OrderItem()
                                {
                                    name = modifier.Product.Name,
                                    product_id = modifier.Product.Id.ToString(),
                                    item_id = modifier.Id.ToString(),
                                    parent_product_id = cmpd_item.PrimaryComponent.Product.Id.ToString(),
                                    parent_item_id = cmpd_item.PrimaryComponent.Id.ToString(),
                                    quantity = modifier.Amount.ToString("#.##").Replace(",", "."),
                                    price_per_unit = modifier_price.ToString("#.##").Replace(",", "."),
                                    price_for_customer = modifier_price_for_customer.ToString("#.##").Replace(",", "."),
                                    price_without_discount = modifier_price_without_discount.ToString("#.##").Replace(",", "."),
                                    vat_percent = modifier_vat_percent.ToString("#.##").Replace(",", "."),
                                    vat_amount = ((modifier_vat_percent * modifier_price_for_customer) / (100 + modifier_vat_percent)).ToString("#.##").Replace(",", "."),
                                    discount_amount = (modifier_price_without_discount - modifier_price_for_customer).ToString("#.##").Replace(",", "."),
                                    discount_percent = (modifier_price_without_discount == 0 ? "0" : ((100 * (modifier_price_without_discount - modifier_price_for_customer)) / modifier_price_without_discount).ToString("#.##").Replace(",", "."))
                                });
                            }
                        }
                    }
                    // The secondary component is built exactly like the primary and lands after
                    // the primary's modifiers.
                    if (cmpd_item.SecondaryComponent != null)
                    {
                        decimal price_per_unit = cmpd_item.SecondaryComponent.Price;
                        decimal price_without_discount = cmpd_item.SecondaryComponent.Price * cmpd_item.Amount;
                        decimal price_for_customer = price_without_discount;
                        decimal vat_percent = cmpd_item.SecondaryComponent.TaxPercent ?? -1;

                        os.items.Add(new OrderItem()
                        {
                            name = cmpd_item.SecondaryComponent.Product.Name,
                            product_id = cmpd_item.SecondaryComponent.Product.Id.ToString(),
                            item_id = cmpd_item.SecondaryComponent.Id.ToString(),
                            quantity = cmpd_item.Amount.ToString("#.##").Replace(",", "."),
                            price_per_unit = price_per_unit.ToString("#.##").Replace(",", "."),
                            price_for_customer = price_for_customer.ToString("#.##").Replace(",", "."),
                            price_without_discount = price_without_discount.ToString("#.##").Replace(",", "."),
                            vat_percent = vat_percent.ToString("#.##").Replace(",", "."),
                            vat_amount = ((vat_percent * price_for_customer) / (100 + vat_percent)).ToString("#.##").Replace(",", "."),
                            discount_amount = (price_without_discount - price_for_customer).ToString("#.##").Replace(",", "."),
                            discount_percent = (price_without_discount == 0 ? "0" : (((100 * (price_without_discount - price_for_customer)) / price_without_discount)).ToString("#.##").Replace(",", ".")),

                        });

                        if (cmpd_item.SecondaryComponent.Modifiers.Count > 0)
                        {
                            foreach (var modifier in cmpd_item.SecondaryComponent.Modifiers)
                            {
                                decimal modifier_price = modifier.Price;
                                decimal modifier_price_without_discount = modifier.Price * modifier.Amount;
                                decimal modifier_price_for_customer = modifier.ResultSum;
                                decimal modifier_vat_percent = modifier.TaxPercent ?? -1;


                                // Here discount_percent is "0" when the undiscounted and customer
                                // prices are equal, rather than when the undiscounted total is
                                // zero.
                                os.items.Add(new OrderItem()
                                {
                                    name = modifier.Product.Name,
                                    product_id = modifier.Product.Id.ToString(),
                                    item_id = modifier.Id.ToString(),
                                    parent_product_id = cmpd_item.SecondaryComponent.Product.Id.ToString(),
                                    parent_item_id = cmpd_item.SecondaryComponent.Id.ToString(),
                                    quantity = modifier.Amount.ToString("#.##").Replace(",", "."),
                                    price_per_unit = modifier_price.ToString("#.##").Replace(",", "."),
                                    price_for_customer = modifier_price_for_customer.ToString("#.##").Replace(",", "."),
                                    price_without_discount = modifier_price_without_discount.ToString("#.##").Replace(",", "."),
                                    vat_percent = modifier_vat_percent.ToString("#.##").Replace(",", "."),
                                    vat_amount = ((modifier_vat_percent * modifier_price_for_customer) / (100 + modifier_vat_percent)).ToString("#.##").Replace(",", "."),
                                    discount_amount = (modifier_price_without_discount - modifier_price_for_customer).ToString("#.##").Replace(",", "."),
                                    discount_percent = ((modifier_price_without_discount - modifier_price_for_customer) == 0 ? "0" : ((100 * (modifier_price_without_discount - modifier_price_for_customer)) / modifier_price_without_discount).ToString("#.##").Replace(",", "."))
                                });
                            }
                        }
                    }
                    // Modifiers common to the whole compound item come last. Their parent_item_id
                    // is the compound item's id, and parent_product_id is left unset. Their
                    // discount_percent uses the same equal-prices check as the secondary
                    // component's modifiers.
                    foreach (var modifier in cmpd_item.CommonModifiers)
                    {
                        decimal price_per_unit = modifier.Price;
                        decimal price_without_discount = modifier.Price * modifier.Amount;
                        decimal price_for_customer = modifier.ResultSum;
                        decimal vat_percent = modifier.TaxPercent ?? -1;

                        os.items.Add(new OrderItem()
                        {
                            name = modifier.Product.Name,
                            product_id = modifier.Product.Id.ToString(),
                            item_id = modifier.Id.ToString(),
                            parent_item_id = cmpd_item.Id.ToString(),
                            quantity = modifier.Amount.ToString("#.##").Replace(",", "."),
                            price_per_unit = price_per_unit.ToString("#.##").Replace(",", "."),
                            price_for_customer = price_for_customer.ToString("#.##").Replace(",", "."),
                            price_without_discount = price_without_discount.ToString("#.##").Replace(",", "."),
                            vat_percent = vat_percent.ToString("#.##").Replace(",", "."),
                            vat_amount = ((vat_percent * price_for_customer) / (100 + vat_percent)).ToString("#.##").Replace(",", "."),
                            discount_amount = (price_without_discount - price_for_customer).ToString("#.##").Replace(",", "."),
                            discount_percent = price_without_discount - price_for_customer == 0 ? "0" : (((100 * (price_without_discount - price_for_customer)) / price_without_discount)).ToString("#.##").Replace(",", ".")
                        });
                    }
                }
                else
                {
                    // Any other item type produces no entry; only its id and runtime type name are
                    // written to the log.
                    PluginContext.Log.Info(item.Id.ToString() + " " + item.GetType().FullName);
                }
            }
            // Any field that formatted to an empty string (a zero value under "#.##") is replaced
            // with an explicit value. A missing VAT percent is already "-1" from the fallback
            // above, so an empty one is a true zero rate.
            foreach (var i in os.items)
            {
                // Only the price, VAT and discount fields are refilled; quantity, names and ids
                // keep whatever formatting produced.
                if (string.IsNullOrEmpty(i.vat_percent)) i.vat_percent = "0";
                if (string.IsNullOrEmpty(i.vat_amount)) i.vat_amount = "0";
                if (string.IsNullOrEmpty(i.discount_percent)) i.discount_percent = "0";
                if (string.IsNullOrEmpty(i.discount_amount)) i.discount_amount = "0";
                if (string.IsNullOrEmpty(i.price_per_unit)) i.price_per_unit = "0";
                if (string.IsNullOrEmpty(i.price_for_customer)) i.price_for_customer = "0";
                if (string.IsNullOrEmpty(i.price_without_discount)) i.price_without_discount = "0";
            }

            // The order itself is only read; every call builds and returns a new submission.
            return os;
        }
    }
}
