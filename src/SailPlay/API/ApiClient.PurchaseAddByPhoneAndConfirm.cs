/*
 * Sends purchases to the SailPlay API and confirms them. PurchaseAdd posts a cart and phone under
 * an order number and returns totals, and PurchaseConfirm then confirms that same order number.
 * Both build form parameters from the shared token and store department settings, log them with
 * the token removed, post through PostRequest and log the raw response.
 */
using LormeDor.Payment.SailPlay.API.Data;
using Newtonsoft.Json;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Exceptions;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Threading;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        public static Dictionary<string, decimal> PurchaseAdd(string phone, string cartId, Guid orderId, bool force = false)
        {
            NameValueCollection parms = new NameValueCollection();
            parms.Add("token", _token);
            parms.Add("store_department_id", StoreDepartmentId);
            parms.Add("pin_code", PinCode);
            parms.Add("cart_id", cartId);
            parms.Add("order_num", orderId.ToString());
            parms.Add("user_phone", phone);

            // The force_complete field is sent only when force is true; otherwise it is left out
            // entirely.
            if (force)
                parms.Add("force_complete", "1");

            PluginContext.Log.Info("Adding Purchase:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parms, true))));
            var response = PostRequest(parms, "purchases/new/");
            PluginContext.Log.Info("Response: " + response);
            dynamic deserializedObj = JsonConvert.DeserializeObject(response);

            if (deserializedObj["status"] != "ok")
            {
                // For status code -3006, PurchaseAdd does not fail: it re-posts the same
                // parameters to purchases/get/ and reads its totals from that response instead.
                if (deserializedObj["status_code"] == -3006)
                {
                    response = PostRequest(parms, "purchases/get/");
                    deserializedObj = JsonConvert.DeserializeObject(response);
                }
                else
                {
                    PluginContext.Log.Error("Get: " + response);
                    throw new PaymentActionFailedException(_rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
                }
            }

            // Parsing with en-US culture reads "12.50" as 12.5 whatever the thread culture is.
            decimal total = Convert.ToDecimal(deserializedObj["cart"]["cart"]["total_price"], new CultureInfo("en-US"));
            decimal delta = deserializedObj["purchase"]["points_delta"];
            var totaldiscounts = 0m;
            // Sums discount_points over all cart positions, so two positions with 10 and 5 give a
            // Bonus of 15, and an empty list gives 0.
            foreach (var position in deserializedObj["cart"]["cart"]["positions"])
            {
                totaldiscounts += (decimal)position["discount_points"];
            }
            // Callers read the results by these exact string keys.
            return new Dictionary<string, decimal>{
                        {"Total",total},
                        {"Delta",delta},
                        {"Bonus",totaldiscounts}
                    };
        }

        public static bool PurchaseConfirm(string orderId)
        {
            NameValueCollection parms = new NameValueCollection();
            parms.Add("token", _token);
            parms.Add("store_department_id", StoreDepartmentId);
            parms.Add("order_num", orderId);

            PluginContext.Log.Info("Confirming Purchase:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parms, true))));
            var response = PostRequest(parms, "purchases/confirm/");
            ApiResponse deserializedObj = JsonConvert.DeserializeObject<ApiResponse>(response);
            PluginContext.Log.Info("Response: " + response);
            // Unlike PurchaseAdd, a failed confirmation returns false rather than throwing.
            return deserializedObj.Status == "ok";
        }
    }
}
