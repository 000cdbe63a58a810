/*
 * Records a user's purchase by posting cart and order details to purchases/new/ and returns the
 * resulting amounts. If the reply has status code -3006, the purchase is read from purchases/get/
 * instead. Any other failure is logged and raised as a payment exception. Values from the reply
 * are returned under the keys Total, Delta and Bonus.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;
using Newtonsoft.Json;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Exceptions;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        public static Dictionary<string, decimal> PurchaseAdd(int id, string cartId, Guid orderId, bool force = false)
        {
            var param = new NameValueCollection
            {
                { "token", _token },
                { "store_department_id", StoreDepartmentId },
                { "pin_code", PinCode },
                { "cart_id", cartId },
                { "order_num", orderId.ToString() },
                { "user_id", id.ToString() }
            };

            // When force is false, the force_complete key is not sent at all.
            if (force)
                param.Add("force_complete", "1");

            PluginContext.Log.Info("Adding Purchase:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(param, true))));

            var response = PostRequest(param, "purchases/new/");
            PluginContext.Log.Info("Response: " + response);
            dynamic data = JsonConvert.DeserializeObject(response);
            if (data["status"] != "ok")
            {
                // This is the only failure code handled without throwing, and the same parameters
                // are reused for the get request.
                if (data["status_code"] == -3006)
                {
                    response = PostRequest(param, "purchases/get/");
                    data = JsonConvert.DeserializeObject(response);
                }
                else
                {
                    PluginContext.Log.Error("Get: " + response);
                    throw new PaymentActionFailedException(_rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
                }
            }

            // Parsing with en-US reads a price such as "12.50" as 12.50 whatever the thread
            // culture.
            decimal total = Convert.ToDecimal(data["cart"]["cart"]["total_price"], new CultureInfo("en-US"));
            decimal delta = data["purchase"]["points_delta"];
            decimal bonus = 0;
            // Bonus is the sum of discount_points over all cart positions, so 10 and 5.5 give
            // 15.5, and an empty list leaves 0.
            foreach (dynamic position in data["cart"]["cart"]["positions"])
            {
                bonus += (decimal)position["discount_points"];
            }

            return new Dictionary<string, decimal>()
            {
                { "Total", total },
                { "Delta", delta },
                { "Bonus", bonus }
            };
        }
    }
}
