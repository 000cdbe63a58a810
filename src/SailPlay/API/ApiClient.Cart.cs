/*
 * Builds a cart from order positions and sends it to the remote "marketing-actions/calc/"
 * endpoint. ConstructCart turns each position with a positive result sum into one entry of a JSON
 * object, then stores that JSON as a string under "cart" next to the phone. CalculateBonuses takes
 * that dictionary, adds the token and store department id, posts the form, and returns the cart id
 * from the response.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Resources;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows;
using Newtonsoft.Json;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Exceptions;
using LormeDor.Payment.SailPlay.iiko.Data;
using System.Globalization;
using LormeDor.Payment.SailPlay.API.Data;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        public static Dictionary<string, string> ConstructCart(List<IikoProduct> positions, string phone)
        {
            var cart = new Dictionary<string, string>
            {
                {"user_phone", phone}
            };
            var res = new StringBuilder();
            res.Append("{");
            var productsToImport = new List<ProductToImport>();
            // Positions whose ResultSum is zero or negative are dropped before numbering, so they
            // take no index in the cart.
            foreach (var product in positions.Where(pr => pr.ResultSum > 0).ToList())
            {
                var itemToImport = new ProductToImport();

                itemToImport.Sku = product.ProductId;

                itemToImport.Quantity = product.Amount;

                itemToImport.FullSum = product.ResultSum;
                productsToImport.Add(itemToImport);
            }
            foreach (var row in productsToImport.Select((value, index) => new {value, index}))
            {
                // Keys are 1-based, so three products give "1", "2" and "3".
                res.Append($"\"{row.index + 1}\": ");
                res.Append("{");
                res.Append("\"sku\": \"" + row.value.Sku + "\", ");
                // Invariant culture keeps a dot as the decimal separator whatever the machine
                // locale, so 12.5 becomes "12.50".
                res.Append("\"price\": \"" + row.value.FullSum.ToString("0.00", CultureInfo.InvariantCulture) + "\", ");
                res.Append("\"quantity\": \"" + row.value.Quantity.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\"");
                // The interpolation inserts the literal 0, so discount_points is always an
                // unquoted 0.
                res.Append($", \"discount_points\": {0}");
                res.Append("}");

                // A comma follows every entry except the last, so a single entry gets none.
                if (productsToImport.Count > 1 && row.index < productsToImport.Count - 1)
                {
                    res.Append(", ");
                }
            }
            // With no positive positions the cart string is "{}".
            res.Append("}");
            cart.Add("cart", res.ToString());
            return cart;
        }

        public static int CalculateBonuses(Dictionary<string, string> cart)
        {
            var parameters = cart
                .Aggregate(new NameValueCollection(),
                    (seed, current) =>
                    {
                        seed.Add(current.Key, current.Value);
                        return seed;
                    });
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);

            PluginContext.Log.Info("Calculation:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parameters, true))));
            var response = PostRequest(parameters, "marketing-actions/calc/");
            PluginContext.Log.Info("Response: " + response);

            dynamic resultObj = JsonConvert.DeserializeObject(response);

            // Any status other than "ok" throws, with the ErrorDefault text in the current
            // thread's culture.
            if (resultObj["status"] != "ok")
            {
                throw new PaymentActionFailedException(_rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
            }

            return Convert.ToInt32(resultObj["cart"]["id"]);
        }
    }
}
