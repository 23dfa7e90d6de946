/*
 * Checks that an in-memory order becomes one flat list of submission items, with products and
 * combo components each followed by their modifiers and the shared combo modifiers last, while
 * deleted products are dropped. It also fixes the string form of the totals, the per-line
 * discounts and VAT, and the parent ids that link each modifier to its owner.
 */
using System.Linq;
using Resto.Front.Api.V5.InMemory;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Resto.Front.Api.YandexPaymentPlugin.Tests
{
    public class SubmissionTests
    {
        [Fact]
        public void OrderBecomesFlatSubmissionWithDiscountsVatAndCombos()
        {
            var soup = new ProductItem
            {
                Product = new Product { Name = "Суп" }, Amount = 2, Price = 50, ResultSum = 90,
                Modifiers = { new Modifier { Product = new Product { Name = "Сметана" }, Price = 60, Amount = 2, ResultSum = 120, TaxPercent = 20 } }
            };
            // This product is marked deleted, so it must not appear among the item names asserted
            // below.
            var deleted = new ProductItem { Product = new Product { Name = "Удалён" }, Price = 10, ResultSum = 10, Deleted = true };
            var combo = new CompoundItem
            {
                Amount = 2,
                PrimaryComponent = new Component
                {
                    Product = new Product { Name = "Бургер" }, Price = 100, TaxPercent = 10,
                    Modifiers = { new Modifier { Product = new Product { Name = "Сыр" }, Price = 5, ResultSum = 5 } }
                },
                SecondaryComponent = new Component
                {
                    Product = new Product { Name = "Кола" }, Price = 30,
                    Modifiers = { new Modifier { Product = new Product { Name = "Лёд" }, Price = 1, ResultSum = 1, TaxPercent = 20 } }
                },
                CommonModifiers = { new Modifier { Product = new Product { Name = "Пакет" }, Price = 3, ResultSum = 3, TaxPercent = 0 } }
            };
            // The expected order discount is FullSum minus ResultSum, which is 450 - 440 = 10.
            var order = new Order { Number = 7, FullSum = 450, ResultSum = 440, Products = { soup, deleted }, Compounds = { combo } };

            var submission = order.ToOrderSubmmission();

            Assert.Equal(("7", "440", "10", "RUB"), (submission.restaurant_order_id, submission.total_price, submission.discount, submission.currency));
            Assert.Equal(new[] { "Суп", "Сметана", "Бургер", "Сыр", "Кола", "Лёд", "Пакет" }, submission.items.Select(i => i.name));
            var line = submission.items[0];
            // Soup is 2 × 50 = 100 before discount and 90 charged, so 10 off, which is 10%. It has
            // no TaxPercent set, and the expected VAT is -1.
            Assert.Equal(("2", "50", "100", "90", "10", "10", "-1"),
                (line.quantity, line.price_per_unit, line.price_without_discount, line.price_for_customer, line.discount_amount, line.discount_percent, line.vat_percent));
            var modifier = submission.items[1];
            // A modifier carries both the owning line's id and that line's product id.
            Assert.Equal((soup.Id.ToString(), soup.Product.Id.ToString()), (modifier.parent_item_id, modifier.parent_product_id));
            // VAT is taken out of the gross sum, so 120 × 20 / 120 = 20.
            Assert.Equal(("20", "20", "0", "0"), (modifier.vat_percent, modifier.vat_amount, modifier.discount_amount, modifier.discount_percent));
            var primary = submission.items[2];
            // The combo amount scales the component, so 2 × 100 = 200. The 10% VAT inside 200 is
            // 200 × 10 / 110 ≈ 18.18, kept to two decimal places.
            Assert.Equal(("2", "200", "200", "0", "10", "18.18"),
                (primary.quantity, primary.price_without_discount, primary.price_for_customer, primary.discount_amount, primary.vat_percent, primary.vat_amount));
            Assert.Equal(combo.PrimaryComponent.Id.ToString(), submission.items[3].parent_item_id);
            // Cheese and cola leave TaxPercent unset and expect -1, while the bag's explicit 0
            // stays 0.
            Assert.Equal(("-1", "-1", "0"), (submission.items[3].vat_percent, submission.items[4].vat_percent, submission.items[6].vat_percent));
            Assert.Equal(combo.SecondaryComponent.Id.ToString(), submission.items[5].parent_item_id);
            // Common modifiers point at the compound itself rather than at a component.
            Assert.Equal(combo.Id.ToString(), submission.items[6].parent_item_id);
        }
    }
}
