/*
 * Fetches a recorded purchase for an order from the loyalty service and reduces the JSON reply to
 * four decimals keyed Total, Delta, UID and Bonus. It builds a form request from shared
 * credentials, logs it, posts it and reads the reply dynamically.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LormeDor.Payment.SailPlay.Properties;
using JetBrains.Annotations;
using Newtonsoft.Json;
using System.Collections.Specialized;
using LormeDor.Payment.SailPlay;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Converters;
using Resto.Front.Api.V6;
using Microsoft.CSharp.RuntimeBinder;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        public static Dictionary<string, decimal> PurchaseGet(Guid orderId)
        {
            NameValueCollection Request = new NameValueCollection();

            Request.Add("token", _token);
            Request.Add("store_department_id", StoreDepartmentId);
            Request.Add("pin_code", PinCode);
            // The Guid goes out in its default hyphenated form.
            Request.Add("order_num", orderId.ToString());

            PluginContext.Log.Info("Getting Purchase:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(Request, true))));
            var response = PostRequest(Request, "purchases/get/");
            PluginContext.Log.Info("Response: " + response);

            var parsed_response = JsonConvert.DeserializeObject<dynamic>(response);
            // On any non-ok status the caller gets an empty dictionary, so keys must be checked
            // before use.
            if (parsed_response["status"] != "ok")
            {
                return new Dictionary<string, decimal>();
            }

            // en-US culture makes a value like "1250.50" parse with a dot separator whatever the
            // machine locale.
            decimal total = Convert.ToDecimal(parsed_response["cart"]["cart"]["total_price"], new CultureInfo("en-US"));
            decimal delta = Convert.ToInt32(parsed_response["purchase"]["points_delta"]);

            // A missing user id becomes -1, so the UID key is present whenever status is ok.
            decimal uid = parsed_response["purchase"]["user_id"] == null ? -1 : parsed_response["purchase"]["user_id"];
            decimal bonuses = 0;

            // Per-position discount points are summed, so positions of 30 and 20 give Bonus 50,
            // and no positions give 0.
            foreach (dynamic position in parsed_response["cart"]["cart"]["positions"])
            {
                bonuses += (decimal)position["discount_points"];
            }

            var purchase = new Dictionary<string, decimal>()
            {
                { "Total", total },
                { "Delta", delta },
                { "UID", uid },
                { "Bonus", bonuses }
            };

            PluginContext.Log.Info(string.Format("UID {0}", uid));

            return purchase;
        }
    }
}
