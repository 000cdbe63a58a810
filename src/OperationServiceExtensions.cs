/*
 * Turns the till's order lines into IikoProduct records, picks out the lines that the gift cache
 * assigns to an order and sums their prices. Each gift query builds the full line list first and
 * then filters it, so a gift is found only while its line is still in the order. The other helpers
 * return the menu's active products or the ids of an order's lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LormeDor.Payment.SailPlay.iiko;
using LormeDor.Payment.SailPlay.iiko.Data;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Assortment;
using Resto.Front.Api.V6.Data.Orders;

namespace LormeDor.Payment.SailPlay
{
    /// <summary>
    /// Чтение позиций заказа и номенклатуры кассы.
    /// </summary>
    internal static class OperationServiceExtensions
    {
        public static List<IikoProduct> GetProductsByOrder(this IOperationService operations, IOrder order)
        {
            // Id takes the order line's own id and ProductId takes the menu product's id, so two
            // lines of the same dish stay separate records, each with its own amount and sum.
            return order.Items
                .Select(item => new IikoProduct
                {
                    Id = item.Id,
                    ProductId = item.Product.Id,
                    Name = item.Product.Name,
                    Amount = item.Amount,
                    ResultSum = item.ResultSum
                })
                .ToList();
        }

        /// <summary>
        /// Позиции заказа, которые кэш подарков числит за этим заказом.
        /// </summary>
        public static List<IikoProduct> GetGiftsByOrder(this IOperationService operations, IOrder order)
        {
            var gifts = SailPlayPaymentProcessor.GetOrderGifts(order);
            // The match is on the order line id, not the product id, so a gift line is told apart
            // from a paid line of the same dish.
            return operations.GetProductsByOrder(order).Where(product => gifts.Contains(product.Id)).ToList();
        }

        public static decimal GetGiftsPriceSumByOrder(this IOperationService operations, IOrder order)
        {
            // With no gift lines the sum of an empty sequence is 0.
            return operations.GetGiftsByOrder(order).Sum(product => product.ResultSum);
        }

        public static List<IProduct> GetSuitableProductsForOrder(this IOperationService operations, IOrder order)
        {
            // The order is not consulted: every active product of the menu is returned.
            return operations.GetActiveProducts().ToList();
        }

        public static List<Guid> GetProductsGuidsByOrder(this IOperationService operations, IOrder order)
        {
            // The line ids come in the order of the order's Items.
            return order.Items.Select(item => item.Id).ToList();
        }
    }
}
