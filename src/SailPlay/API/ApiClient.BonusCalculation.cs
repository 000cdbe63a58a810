/*
 * Builds a SailPlay cart from iiko order positions and posts it to the "marketing-actions/calc/"
 * endpoint, either with bonus points spread across positions or with zero points to learn the most
 * that can be spent. Both methods drop positions whose ResultSum is not positive and number the
 * rest from 1 as keys of a hand-built JSON object. They send it with the static token, store
 * department and user id, log the exchange through PluginContext.Log, and throw
 * PaymentActionFailedException when the response status is not "ok".
 */
using LormeDor.Payment.SailPlay.API.Data;
using LormeDor.Payment.SailPlay.iiko.Data;
using Newtonsoft.Json;
using Resto.Front.Api.V6;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        /// <summary>
        /// Returns the cart id from the calculation response, not a point count; bonusToPay is
        /// split across positions in proportion to each position's sum.
        /// </summary>
        public static int CalculateAvailableBonuses(List<IikoProduct> positions, int bonusToPay, string id)
        {
            List<ProductToImport> products = new List<ProductToImport>();

            // Filtering out positions whose sum is zero or less keeps fullSum positive below
            // whenever any product remains; with no products the cart is sent as "{}".
            foreach (IikoProduct item in positions.Where(pr => pr.ResultSum > 0).ToList())
            {
                var product = new ProductToImport();
                product.Sku = item.ProductId;
                product.Quantity = item.Amount;
                product.FullSum = item.ResultSum;
                products.Add(product);
            }

            var parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("user_id", id);

            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            var fullSum = products.Sum(p => p.FullSum);
            // Keeps the original total so each share is taken from the full amount while
            // bonusToPay counts down what is left to assign.
            var moneyToProduct = bonusToPay;



            foreach (var item in products.Select((value, index) => new { value, index }))
            {
                sb.Append(string.Format("\"{0}\": ", item.index + 1));
                sb.Append("{");
                sb.Append("\"sku\": \"" + item.value.Sku.ToString() + "\", ");
                // InvariantCulture forces a point as the decimal separator whatever the terminal's
                // culture is.
                sb.Append("\"price\": \"" + item.value.FullSum.ToString("0.00", CultureInfo.InvariantCulture) + "\", ");
                sb.Append("\"quantity\": \"" + item.value.Quantity.ToString("0.00", CultureInfo.InvariantCulture) + "\"");
                // Once the remaining points reach zero, later positions are written without a
                // discount_points field.
                if (bonusToPay > 0)
                {
                    var moneyForPositionPercentage = item.value.FullSum / fullSum;
                    // Example: 100 points over sums 300 and 100 (fullSum 400) gives 75 for the
                    // first, leaving 25; the second's share is 25, which is not less than the
                    // remaining 25, so the else branch writes 25. Math.Round rounds midpoints to
                    // even.
                    var moneyForPosition = Convert.ToInt32(Math.Round(moneyToProduct * moneyForPositionPercentage));
                    // Capping at the remaining points keeps the total written from exceeding the
                    // points requested when shares round up.
                    if (bonusToPay > moneyForPosition)
                    {
                        bonusToPay = bonusToPay - moneyForPosition;
                        sb.Append(string.Format(", \"discount_points\": {0}", moneyForPosition));
                    }
                    else
                    {
                        sb.Append(string.Format(", \"discount_points\": {0}", bonusToPay));
                        bonusToPay = bonusToPay - bonusToPay;
                    }
                }

                sb.Append("}");

                // Adds a separator between entries only, never after the last one.
                if (products.Count() > 1 && item.index < products.Count() - 1)
                {
                    sb.Append(", ");
                }
            }

            sb.Append("}");

            parameters.Add("cart", sb.ToString());
            PluginContext.Log.Info("Calculation:");
            // The copy lets the token be dropped from the logged values while it stays in the
            // parameters that are posted.
            var logValues = new NameValueCollection(parameters);
            logValues.Remove("token");
            PluginContext.Log.Info(JsonConvert.SerializeObject(NvcToDictionary(logValues, true)));
            string json = PostRequest(parameters, "marketing-actions/calc/");
            PluginContext.Log.Info("Response: " + json);

            var responseValue = JsonConvert.DeserializeObject<dynamic>(json);
            if (responseValue["status"] != "ok")
            {
                throw new Resto.Front.Api.V6.Exceptions.PaymentActionFailedException(_rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
            }

            return Convert.ToInt32(responseValue["cart"]["id"]);
        }

        /// <summary>
        /// Sends every position with zero discount points and returns the total_discount_points_max
        /// reported for the cart.
        /// </summary>
        public static int CalculateMaxBonuses(List<IikoProduct> positions, string id)
        {
            var parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("user_id", id);

            StringBuilder sb = new StringBuilder();
            sb.Append("{");

            List<ProductToImport> products = new List<ProductToImport>();

            foreach (IikoProduct item in positions.Where(pr => pr.ResultSum > 0).ToList())
            {
                var product = new ProductToImport();
                product.Sku = item.ProductId;
                product.Quantity = item.Amount;
                product.FullSum = item.ResultSum;
                products.Add(product);
            }

            foreach (var item in products.Select((value, index) => new { value, index }))
            {
                sb.Append(string.Format("\"{0}\": ", item.index + 1));
                sb.Append("{");
                sb.Append("\"sku\": \"" + item.value.Sku.ToString() + "\", ");
                sb.Append("\"price\": \"" + item.value.FullSum.ToString("0.00", CultureInfo.InvariantCulture) + "\", ");
                sb.Append("\"quantity\": \"" + item.value.Quantity.ToString("0.00", CultureInfo.InvariantCulture) + "\"");
                sb.Append(string.Format(", \"discount_points\": {0}", 0));
                sb.Append("}");

                if (products.Count() > 1 && item.index < products.Count() - 1)
                {
                    sb.Append(", ");
                }
            }

            sb.Append("}");

            parameters.Add("cart", sb.ToString());
            PluginContext.Log.Info("Calculation:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(parameters));
            string json = PostRequest(parameters, "marketing-actions/calc/");
            PluginContext.Log.Info("Response: " + json);

            var responseValue = JsonConvert.DeserializeObject<dynamic>(json);
            if (responseValue["status"] != "ok")
            {
                throw new Resto.Front.Api.V6.Exceptions.PaymentActionFailedException(_rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
            }

            // Floors the reported maximum to whole points, so 57.8 becomes 57.
            return Convert.ToInt32(Math.Floor(Convert.ToDecimal(responseValue["cart"]["total_discount_points_max"])));
        }
    }
}
