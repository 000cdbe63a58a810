/*
 * Connects a restaurant front-office plugin to a remote loyalty API and to a second HTTP service
 * addressed through the PJ settings. It handles login and token refresh, pushes the local menu as
 * categories and products, looks up and registers customers, sends SMS codes, calculates carts
 * with bonus points, and creates, confirms, reads and deletes purchases and gift purchases. One
 * shared WebClient carries every relative-path call to the loyalty API, and the token held in
 * _token is added to nearly every request. The constructor has to succeed at logging in, directly
 * or through CheckIfOnline, before the other calls can send a valid token. Every request and
 * response is written to the plugin log, with credential fields masked on most paths.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;
using System.Resources;
using System.Reflection;
using System.Threading;
using System.Windows;

using LormeDor.Payment.SailPlay.Properties;
using LormeDor.Payment.SailPlay.API.Data;


using Resto.Front.Api.V4;
using Resto.Front.Api.V4.Data.Assortment;
using Resto.Front.Api.V4.Data.Orders;
using Resto.Front.Api.V4.Exceptions;
using Resto.Front.Api.V4.Data.Common;
using System.Runtime.CompilerServices;

namespace LormeDor.Payment.SailPlay.API.Processor
{
    /// <summary>
    /// Holds one long-lived pair of WebClients plus the current token. Callers are expected to keep
    /// a single instance and reuse it.
    /// </summary>
    internal class SailPlayRequestProcessor
    {
        /// <summary>
        /// Relative paths such as "login/" or "purchases/new/" resolve against this address once it
        /// is set as _client.BaseAddress.
        /// </summary>
        private readonly string _base_address = "https://sailplay.ru/api/v2/";
        /// <summary>
        /// Credentials are read from application settings once, when the instance is constructed.
        /// Changing the settings later has no effect on an existing instance.
        /// </summary>
        private readonly string _pinCode = Settings.Default.SailPlay_Pin.ToString();
        private readonly string _storeDepartmentKey = Settings.Default.SailPlay_DepartmentKey.ToString();
        private readonly string _storeDepartmentId = Settings.Default.SailPlay_DepartmentId.ToString();

        /// <summary>
        /// Address and credentials for the PJ service, which PJlogin uses to get a fresh token on
        /// every call.
        /// </summary>
        private readonly string _pjAddress = Settings.Default.PJSite;
        private readonly string _pjUsername = Settings.Default.PJUser;
        private readonly string _pjPassword = Settings.Default.PJPassword;

        /// <summary>
        /// Supplies the localized texts for user notifications, SMS text and exception messages.
        /// Each lookup uses the current thread's culture.
        /// </summary>
        private ResourceManager rm = new ResourceManager("LormeDor.Payment.SailPlay.Resources.Resources", Assembly.GetExecutingAssembly());       
        /// <summary>
        /// Shared client for the loyalty API. Its QueryString is appended to every request it
        /// makes, including UploadValues posts, so methods that set it clear it afterwards to keep
        /// parameters from leaking into later calls.
        /// </summary>
        private WebClient _client = new WebClient();
        private JavaScriptSerializer JSS = new JavaScriptSerializer();

        private WebClient _PJclient = new WebClient();

        /// <summary>
        /// Null until the first successful Login. It is then replaced every time the timer
        /// refreshes it.
        /// </summary>
        private string _token;
        /// <summary>
        /// Starts false, so the first successful CheckIfOnline raises the "online" notification.
        /// </summary>
        public bool Online { get; set; }

        /// <summary>
        /// Set from the "points_enabled" field of each login response.
        /// </summary>
        public bool Enabled { get; set; }
        System.Threading.Timer _refreshTimer;

        public SailPlayRequestProcessor()
        {
            // Due time and period are both 11*60*60*1000 = 39,600,000 ms, so the first refresh
            // happens 11 hours after construction and then every 11 hours.
            _refreshTimer = new System.Threading.Timer(
                new System.Threading.TimerCallback(TimerCallBack),
                null, 11*60*60*1000,11*60*60*1000);

            


            // The base addresses must be set before CheckIfOnline, because it calls Login, which
            // uses a relative path.
            _client.BaseAddress = _base_address;
            _PJclient.BaseAddress = _pjAddress;            
            // Does not throw on network failure. Errors leave Online false and _token null, and a
            // later CheckIfOnline (for example from Sync) retries the login.
            CheckIfOnline();
        }

        /// <summary>
        /// Runs on a thread-pool thread. A failed refresh is logged and the previous token stays in
        /// _token.
        /// </summary>
        private void TimerCallBack(Object o)
        {
            PluginContext.Log.Info("Refreshing token");
            try
            {
                _token = Login();
            }
            catch (Exception e)
            {
                PluginContext.Log.Error("Failed to refresh token", e);
            }
        }

        
        /// <summary>
        /// Sends the PIN and department credentials as GET query parameters to "login/". It returns
        /// the "token" field of the JSON reply and sets Enabled as a side effect.
        /// </summary>
        private string Login()
        {
            _client.QueryString.Add("pin_code", _pinCode);
            _client.QueryString.Add("store_department_key", _storeDepartmentKey);
            _client.QueryString.Add("store_department_id", _storeDepartmentId);
            PluginContext.Log.Info("Login:");
            PluginContext.Log.Info("Query:");
            // HideSecrets masks pin_code and store_department_key in the logged copy. The query
            // string itself is not changed.
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(_client.QueryString, true))));
            try
            {
                var resp = _client.DownloadString("login/");
                PluginContext.Log.Info("Response: "+resp);
                var RespDict = JSS.Deserialize<dynamic>(resp);
                var GotToken = (string)RespDict["token"];
                Enabled = Convert.ToBoolean(RespDict["points_enabled"]);
                return GotToken;
            }
            finally
            {
                // The query string is cleared in finally, even when the request or parsing throws,
                // so the credentials are never appended to later calls on the shared client.
                _client.QueryString.Clear();
            }
        }

        /// <summary>
        /// Posts username and password as form values and returns the "token" field. It is called
        /// again for every PJ operation, so no PJ token is cached.
        /// </summary>
        private string PJlogin()
        {
            var PJquery = new NameValueCollection();
            PJquery.Add("username", _pjUsername);
            PJquery.Add("password", _pjPassword);
            PluginContext.Log.Info("PJ Login:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(PJquery, true))));
            byte[] Rsp = _PJclient.UploadValues("api/auth/auth", PJquery);
            var RespJson = Encoding.UTF8.GetString(Rsp);
            PluginContext.Log.Info("Response: " + RespJson);
            var RespDict = JSS.Deserialize<dynamic>(RespJson);
            return (string)RespDict["token"];
        }

        

        

        /// <summary>
        /// Walks the local group tree depth first. For each group it creates the remote category
        /// when no remote item has its Id as sku, or edits it when only the name differs. It then
        /// recurses into the children. A parent is handled before its children, so a child's
        /// parent_sku points to a category already sent in this pass.
        /// </summary>
        public void SyncGroups(List<IProductGroup> groups, API_Category[] remoteCategoryList)
        {
            foreach (var group in groups)
            {
                // SingleOrDefault throws if two remote categories share the same sku. Matching is
                // done by the group's Guid string.
                var sailPlayItem = remoteCategoryList.SingleOrDefault(cat => cat.sku == group.Id.ToString());
                if (sailPlayItem == null)
                {
                    PluginContext.Log.Info(group.Name);
                    // Root groups have no parent, so the null-conditional gives null and
                    // Add_category omits parent_sku.
                    Add_category(group.Id, @group.Name, PluginContext.Operations.TryGetParent(@group)?.Id);
                }
                else if (sailPlayItem.name != @group.Name)
                {
                    Update_category(group.Id, @group.Name, PluginContext.Operations.TryGetParent(@group)?.Id);
                }

                // A null result ends the recursion for this branch.
                var childGroups = @group.TryGetChildGroups(PluginContext.Operations);
                if (childGroups != null) SyncGroups(childGroups, remoteCategoryList);
            }
        }
        /// <summary>
        /// Full menu push. It checks connectivity (which may also log in), fetches the remote
        /// categories and all pages of remote products, syncs groups starting from the roots, and
        /// then syncs products. Modifiers are skipped.
        /// </summary>
        public void Sync()
        {
            CheckIfOnline();
            var remoteCategoryList = list_categories();
            var remoteProductList = List_products();

            // Only groups without a parent are passed in, because SyncGroups reaches the rest
            // through recursion.
            var rootGroups = PluginContext.Operations.GetProductGroups().Where(p => p.TryGetParent(PluginContext.Operations) == null).ToList();
            SyncGroups(rootGroups, remoteCategoryList);
            
            // Logs the sku and name of every remote product whose name equals one fixed string.
            foreach (var rad in remoteProductList)
            {
                if (rad.name == "Мята") PluginContext.Log.Info($@"{rad.sku} {rad.name}");
            }
            


            var products = PluginContext.Operations.GetActiveProducts();
            
            foreach(var product in products)
            {
                // Modifier products are never created or updated remotely.
                if (product.Type == ProductType.Modifier)
                {
                    continue;
                }
                
                // Products are matched by their Guid string against the remote sku. More than one
                // remote match throws.
                var sailPlayItem = remoteProductList.SingleOrDefault(p => p.sku == product.Id.ToString());
                if (sailPlayItem == null)
                {
                    PluginContext.Log.Info($@"{product.Name} {product.Id.ToString()}");
                    Add_product(product.Id, product.Name, product.Price, product.TryGetParent(PluginContext.Operations)?.Id);
                }
                else if (sailPlayItem.name != product.Name 
                        || sailPlayItem.price != product.Price && !(sailPlayItem.price == null && product.Price == 0)
                        || sailPlayItem.category_sku != product.TryGetParent(PluginContext.Operations)?.Id.ToString() && sailPlayItem.category_sku != "default")
                {
                    // This update branch runs when the name differs. It also runs when the price
                    // differs, except when the remote price is null and the local price is 0. It
                    // also runs when the parent group differs, except when the remote category_sku
                    // is "default". Because && binds tighter than ||, each exception applies only
                    // to its own clause.
                    PluginContext.Log.Info($@"{product.Name} {product.Id.ToString()}");
                    Update_product(product.Id, product.Name, product.Price, product.TryGetParent(PluginContext.Operations)?.Id);
                }
            }
        }

        /// <summary>
        /// Fetches the gift catalogue, keeps gifts costing no more than bonuses points, and returns
        /// the order's suitable products whose Id string equals a kept gift's sku. A product is
        /// added once per matching gift, so duplicate gift skus give duplicate entries.
        /// </summary>
        public List<IProduct> Available_gifts(decimal bonuses, IOrder order)
        {
            var query = new NameValueCollection();
            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            // The query is set as the client's query string for this GET and cleared right after,
            // so it does not leak into later requests.
            _client.QueryString = query;
            var resp = _client.DownloadString("gifts/list/");
            var giftlist = JSS.Deserialize<API_GiftList>(resp);
            _client.QueryString.Clear();
            List<API_Gift> maxDiscountGifts = new List<API_Gift>();
            foreach (var gift in giftlist.gifts.Where(g => g.points <= bonuses))
            {
                maxDiscountGifts.Add(gift);
            }
            var products = PluginContext.Operations.GetSuitableProductsForOrder(order);
            List<IProduct> available_gifts = new List<IProduct>();
            PluginContext.Log.Info("Available gifts: ");
            foreach (var depdisc in maxDiscountGifts)
            {
                foreach (var product in products)
                {
                    if (depdisc.sku.Equals(product.Id.ToString()))
                    {
                        available_gifts.Add(product);
                        PluginContext.Log.Info(depdisc.name + " " + depdisc.sku + " " + depdisc.points + " " + depdisc.description);
                    }
                }
            }
            return available_gifts;
        }

        /// <summary>
        /// Tries the PJ service first. Only when that finds nothing does it ask the loyalty API,
        /// where a user id of 0 means the user was not found.
        /// </summary>
        public bool TryGetUserSafe(string userPhone)
        {
            if (PJ_userExists(userPhone)) return true;
            return GetUser(userPhone).id != 0;
        }

        /// <summary>
        /// Posts the phone number to "users/info/" and returns the deserialized user. No status
        /// check is done here, so callers judge the result by its fields, as TryGetUserSafe does
        /// with id.
        /// </summary>
        public API_User GetUser(string userPhone)
        {
            var query = new NameValueCollection();
            
            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("user_phone", userPhone);
            PluginContext.Log.Info("Getting User:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("users/info/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            var user = JSS.Deserialize<API_User>(RespJson);
            PluginContext.Log.Info($@"Response: {RespJson}");
            return user;
        }

        /// <summary>
        /// Gets a fresh PJ token, then posts the phone number to the user list endpoint. The user
        /// exists when the returned JSON array is not empty.
        /// </summary>
        public bool PJ_userExists(string userPhone)
        {
            var query = new NameValueCollection();
            // PJlogin runs outside the try, so a login failure propagates to the caller instead of
            // returning false.
            var tkn = PJlogin();
            query.Add("token", tkn);
            query.Add("phone", userPhone);
            try
            {
                byte[] Rsp = _PJclient.UploadValues("api/user/list", query);
                PluginContext.Log.Info("Trying to find user PJ");
                var RespJson = Encoding.UTF8.GetString(Rsp);
                var respDict = JSS.Deserialize<dynamic>(RespJson);
                PluginContext.Log.Info(RespJson);
                return respDict.Length > 0;
            }
            catch (Exception)
            {
                // Any failure of the list request or of its parsing is reported as "user not
                // found".
                return false;
            }
        }

        /// <summary>
        /// Registers the phone number with the loyalty API. The response is only logged and is not
        /// checked.
        /// </summary>
        public void AddUser(string phone)
        {
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("phone", phone);
            PluginContext.Log.Info("Add user:");
            PluginContext.Log.Info(JSS.Serialize(query));

            var resp = _client.UploadValues("users/add/", query);

            PluginContext.Log.Info($@"Response: {Encoding.UTF8.GetString(resp)}");
        }

        /// <summary>
        /// Creates the user on the PJ service with a single space as first name. The response is
        /// not read.
        /// </summary>
        public void PJaddUser(string userPhone)
        {
            var query = new NameValueCollection();

            query.Add("token", PJlogin());
            query.Add("firstName", " ");
            query.Add("phone", userPhone);
            _PJclient.UploadValues("api/user/create", query);
        }

        /// <summary>
        /// Asks the loyalty API to send an SMS and returns the code from the reply as an int. The
        /// caller compares that code with what the customer enters.
        /// </summary>
        public int VerifyUserPhone(string phone)
        {
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("phone", phone);
            // The localized prefix is followed by the literal text "$[sms_code]", which is sent
            // unchanged as part of the message text.
            query.Add("text", rm.GetString("ConfirmCode", Thread.CurrentThread.CurrentCulture) + "$[sms_code]");
            PluginContext.Log.Info("Send sms:");
            PluginContext.Log.Info(JSS.Serialize(query));
            var resp = _client.UploadValues("users/sms-code/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            var smsReply = JSS.Deserialize<API_SMS_Reply>(RespJson);
            PluginContext.Log.Info($@"Response: {smsReply.status}");
            // Any status other than "ok" becomes a localized PaymentActionFailedException.
            if (smsReply.status != "ok")
            {
                throw new PaymentActionFailedException(rm.GetString("ErrorSms", Thread.CurrentThread.CurrentCulture));
            }
            PluginContext.Log.Info("SMS code sent");
            return Convert.ToInt32(smsReply.sms_code);
        }

        /// <summary>
        /// Builds the cart as a JSON string keyed "1", "2", … for the non-deleted positions and
        /// spreads bonusToPay across them. It posts the cart to "marketing-actions/calc/" and
        /// returns the cart id from the reply.
        /// </summary>
        public int CalculateAvailableBonuses(List<IOrderItemProduct> positions, int bonusToPay, string phone)
        {

            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("user_phone", phone);

            var sb = new StringBuilder();
            sb.Append("{");
            // Deleted positions are removed before indexing, so the keys stay contiguous from 1.
            positions = positions.Where(p => !p.Deleted).ToList();
            foreach (var item in positions.Select((value, index) => new { Value = value, Index = index }))
            {

                sb.Append($"\"{item.Index + 1}\": ");
                sb.Append("{");
                sb.Append($"\"sku\": \"{item.Value.Product.Id.ToString()}\", ");
                sb.Append($"\"price\": \"{item.Value.ResultSum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}\", ");
                
                sb.Append($"\"quantity\": \"{item.Value.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}\"");
                // Once bonusToPay reaches 0, the remaining items get no discount_points key at
                // all.
                if (bonusToPay > 0)
                {
                    // Each item's cap is floor(ResultSum * MaxDiscount). For example, with a
                    // multiplier of 0.3 and a sum of 105.50, the cap is floor(31.65) = 31.
                    var itemDiscount = Convert.ToInt32(Math.Floor(item.Value.ResultSum * Settings.Default.MaxDiscount));
                    // With 50 points and a cap of 31, the item gets 31 and 19 remain. The next
                    // item, with a cap of 40, gets the remaining 19 and the balance drops to 0.
                    // When the balance equals the cap, the else branch runs and uses it up.
                    if (bonusToPay > itemDiscount)
                    {
                        bonusToPay -= itemDiscount;
                        sb.Append($", \"discount_points\": {itemDiscount}");
                    }
                    else
                    {
                        sb.Append($", \"discount_points\": {bonusToPay}");
                        bonusToPay -= bonusToPay;
                    }
                }
                sb.Append("}");

                // A separator is appended after every item except the last, which keeps the JSON
                // valid for any count, including a single item.
                if (positions.Count > 1 && item.Index < positions.Count - 1)
                {
                    sb.Append(", ");
                }

            }
            sb.Append("}");

            // The cart travels as one form field that contains a JSON text.
            query.Add("cart", sb.ToString());

            PluginContext.Log.Info("Calculation:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("marketing-actions/calc/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var dicResp = JSS.Deserialize<dynamic>(RespJson);
            // Any status other than "ok" becomes a localized PaymentActionFailedException.
            if (dicResp["status"] != "ok")
            {
                throw new PaymentActionFailedException(rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));  
            }
            
            return Convert.ToInt32(dicResp["cart"]["id"]);
        }

        /// <summary>
        /// Builds the same 1-based cart JSON as CalculateAvailableBonuses, but sets discount_points
        /// to 0 on every item. It returns a dictionary holding only user_phone and cart, with no
        /// token. CalculateBonuses adds the token when it sends the cart.
        /// </summary>
        public Dictionary<string, string> ConstructCart(List<IOrderItemProduct> positions, string phone)
        {

            var query = new Dictionary<string,string>();
            
            query.Add("user_phone", phone);

            var sb = new StringBuilder();
            sb.Append("{");
            positions = positions.Where(p=>!p.Deleted).ToList();
            foreach (var item in positions.Select((value, index) => new { Value = value, Index = index }))
            {
                sb.Append($"\"{item.Index + 1}\": ");
                sb.Append("{");
                sb.Append($"\"sku\": \"{item.Value.Product.Id.ToString()}\", ");
                sb.Append($"\"price\": \"{item.Value.ResultSum.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)}\", ");
                sb.Append($"\"quantity\": \"{item.Value.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture)}\"");
            
                sb.Append($", \"discount_points\": {0}");
                sb.Append("}");

                if (positions.Count > 1 && item.Index < positions.Count - 1)
                {
                    sb.Append(", ");
                }
            }
            sb.Append("}");

            // An empty position list yields the cart "{}".
            query.Add("cart", sb.ToString());

            return query;
        }

        /// <summary>
        /// Copies the prepared cart dictionary into form values, adds the token and department id,
        /// and posts to the calculation endpoint. Like CalculateAvailableBonuses, it throws on a
        /// non-"ok" status and otherwise returns the cart id.
        /// </summary>
        public int CalculateBonuses(Dictionary<string, string> cart)
        {

            var query = cart.Aggregate(new NameValueCollection(), 
                                       (seed, current) => { seed.Add(current.Key, current.Value); return seed; });
            
            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            PluginContext.Log.Info("Calculation:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("marketing-actions/calc/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var dicResp = JSS.Deserialize<dynamic>(RespJson);
            if (dicResp["status"] != "ok")
            {
                throw new PaymentActionFailedException(rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));  
            }

            return Convert.ToInt32(dicResp["cart"]["id"]);
        }

        /// <summary>
        /// Registers a purchase for the cart under the order Guid and returns the remote total
        /// price ("Total"), the points change ("Delta") and the sum of discount_points over the
        /// cart positions ("Bonus").
        /// </summary>
        public Dictionary<string, decimal> PurchaseAdd(string phone, string cartId, Guid orderId, bool force = false)
        {
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("pin_code", _pinCode);
            query.Add("cart_id", cartId);
            query.Add("order_num", orderId.ToString());
            query.Add("user_phone", phone);
            // force_complete is sent only when force is true.
            if (force) query.Add("force_complete", "1");

            var sb = new StringBuilder();
            sb.Append("{");
            sb.Append("\"source\": \"restaurant\", ");
            IOrder order = PluginContext.Operations.TryGetOrderById(orderId);
            sb.Append("\"order_type\": ");
            // A delivery order is sent as "takeaway". Every other order, including one the front
            // cannot find, is sent as "inside".
            if (order != null && order is IDeliveryOrder)
            {
                sb.Append("\"takeaway\"");
            }else sb.Append("\"inside\"");

            sb.Append("}");

            query.Add("attrs", sb.ToString());
            PluginContext.Log.Info("Adding Purchase:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("purchases/new/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var dicResp = JSS.Deserialize<dynamic>(RespJson);
            if (dicResp["status"] != "ok")
            {
                // For status code -3006 the existing purchase is read through "purchases/get/"
                // with the same form values minus attrs. That response then feeds the totals
                // below. Every other non-"ok" status throws.
                if (dicResp["status_code"] == -3006)
                {
                    query.Remove("attrs");
                    resp = _client.UploadValues("purchases/get/", query);

                    RespJson = Encoding.UTF8.GetString(resp);
                    dicResp = JSS.Deserialize<dynamic>(RespJson);

                }
                else
                {
                    PluginContext.Log.Error($@"Get: {RespJson}");
                    throw new PaymentActionFailedException(rm.GetString("ErrorDefault", Thread.CurrentThread.CurrentCulture));
                }
            }

            // total_price is parsed with en-US culture so that a dot decimal separator is read the
            // same way on any machine culture.
            decimal destPrice = Convert.ToDecimal(dicResp["cart"]["cart"]["total_price"], new System.Globalization.CultureInfo("en-US"));
            decimal deltaPoints = Convert.ToDecimal(dicResp["purchase"]["points_delta"]);
            decimal bonusPayDelta = 0;
            // Adds discount_points across all cart positions. For positions with 20 and 15, Bonus
            // is 35.
            foreach (var item in dicResp["cart"]["cart"]["positions"])
            {
                bonusPayDelta += item["discount_points"];
            }
            var resDict = new Dictionary<string, decimal>() { { "Total", destPrice }, { "Delta", deltaPoints }, { "Bonus", bonusPayDelta } };

            return resDict;
        }

        /// <summary>
        /// Posts the order number for confirmation and returns true only when the reply status is
        /// "ok".
        /// </summary>
        public bool PurchaseConfirm(string orderId)
        {
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("order_num", orderId);
            PluginContext.Log.Info("Confirming Purchase:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query,true))));
            var resp = _client.UploadValues("purchases/confirm/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            var respStatus = JSS.Deserialize<API_Response>(RespJson);
            PluginContext.Log.Info($@"Response: {RespJson}");
            return respStatus.status == "ok";
        }

        /// <summary>
        /// Reads the purchase for the order. It returns an empty dictionary when the status is not
        /// "ok", so callers have to check for the keys before reading them. Otherwise it returns
        /// Total, Delta, UID and Bonus.
        /// </summary>
        public Dictionary<string, decimal> PurchaseGet(Guid orderId)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("pin_code", _pinCode);
            query.Add("order_num", orderId.ToString());
            PluginContext.Log.Info("Getting Purchase:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("purchases/get/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var RespDict = JSS.Deserialize<dynamic>(RespJson);
            if (RespDict["status"] != "ok") return new Dictionary<string, decimal>();
            decimal destPrice = Convert.ToDecimal(RespDict["cart"]["cart"]["total_price"], new System.Globalization.CultureInfo("en-US"));
            decimal deltaPoints = Convert.ToInt32(RespDict["purchase"]["points_delta"]);
            // UID is -1 when the purchase has no user_id.
            decimal UID = RespDict["purchase"]["user_id"] != null ? RespDict["purchase"]["user_id"] : -1;
            decimal bonusPayDelta = 0;
            foreach (var item in RespDict["cart"]["cart"]["positions"])
            {
                bonusPayDelta += item["discount_points"];
            }
            var resDict = new Dictionary<string, decimal>() { { "Total", destPrice }, { "Delta", deltaPoints }, {"UID", UID}, {"Bonus", bonusPayDelta } };
            PluginContext.Log.Info($@"UID {UID}");
            return resDict;
        }

        /// <summary>
        /// Deletes the purchase through a separate client with an absolute address, so the shared
        /// client's base address and query string play no part. Status code -4001 is tolerated, and
        /// any other non-"ok" status throws a localized exception.
        /// </summary>
        public void DeletePurchase(string orderId)
        {
            
            var query = new NameValueCollection();

            query.Add("order_num", orderId);
            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            PluginContext.Log.Info("Deleting Purchase:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query,true))));
            var _customClient = new WebClient();
            var resp = _customClient.UploadValues("https://sailplay.ru/api/v1/purchases/delete/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var RespDict = JSS.Deserialize<dynamic>(RespJson);
            if (RespDict["status"] != "ok")
            {
                if (RespDict["status_code"] != -4001)
                {
                    throw new PaymentActionFailedException(rm.GetString("ErrorDeleting", Thread.CurrentThread.CurrentCulture));
                }
            }
        }

        /// <summary>
        /// Books a gift purchase of the given sku for the user under giftOrderNum. It returns true
        /// only on status "ok".
        /// </summary>
        public bool GetGift(string userPhone, string skuId, Guid giftOrderNum)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("user_phone", userPhone);
            query.Add("sku", skuId);
            query.Add("order_num", giftOrderNum.ToString());
            PluginContext.Log.Info("Getting Gift:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("gifts/purchases/new/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
            var RespDict = JSS.Deserialize<dynamic>(RespJson);
            return RespDict["status"] == "ok";
        }

        /// <summary>
        /// Deletes the gift purchase booked under giftOrderNum. The response is only logged and no
        /// failure is reported.
        /// </summary>
        public void DeleteGift(Guid giftOrderNum)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("order_num", giftOrderNum.ToString());
            PluginContext.Log.Info("Deleting Gift:");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("gifts/purchases/delete/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");

        }

        /// <summary>
        /// Creates a remote category whose sku is the group Guid. parent_sku is sent only when a
        /// parent is given.
        /// </summary>
        private void Add_category(Guid uuid, string name, Guid? parent)
        {
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("sku", uuid.ToString());
            query.Add("name", name);
            if (parent != null)
            {
                query.Add("parent_sku", parent.Value.ToString());
            }
            PluginContext.Log.Info("Adding Category");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("basket/categories/add/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
        }

        /// <summary>
        /// Edits the remote category with the same field set as Add_category, posting to the edit
        /// endpoint.
        /// </summary>
        private void Update_category(Guid uuid, string name, Guid? parent)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("sku", uuid.ToString());
            query.Add("name", name);
            if (parent != null)
            {
                query.Add("parent_sku", parent.Value.ToString());
            }
            PluginContext.Log.Info("Deleting Category");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("basket/categories/edit/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
        }

        /// <summary>
        /// Reads the remote categories with a single GET. The query string is set only for this
        /// request.
        /// </summary>
        private API_Category[] list_categories()
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            _client.QueryString = query;
            var resp = _client.DownloadString("basket/categories/list/");
            var RespCats = JSS.Deserialize<API_CategoryList>(resp);
            _client.QueryString.Clear();
            return RespCats.categories;
        }

        /// <summary>
        /// Creates a remote product. Price is formatted with two decimals and the invariant
        /// culture, so 12.5 becomes "12.50". category_sku is omitted for products without a parent
        /// group.
        /// </summary>
        private void Add_product(Guid uuid, string name, decimal price, Guid? category)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("sku", uuid.ToString());
            query.Add("name", name);
            query.Add("price", price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (category != null)
            {
                query.Add("category_sku", category.Value.ToString());
                PluginContext.Log.Info(category.Value.ToString());
            }
            PluginContext.Log.Info("Adding Product");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("basket/products/add/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
        }

        /// <summary>
        /// Edits a remote product with the same fields and formatting as Add_product.
        /// </summary>
        private void Update_product(Guid uuid, string name, decimal price, Guid? category)
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            query.Add("sku", uuid.ToString());
            query.Add("name", name);
            query.Add("price", price.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture));
            if (category != null)
            {
                query.Add("category_sku", category.Value.ToString());
            }
            PluginContext.Log.Info("Updating Product");
            PluginContext.Log.Info(JSS.Serialize(HideSecrets(NvcToDictionary(query, true))));
            var resp = _client.UploadValues("basket/products/edit/", query);
            var RespJson = Encoding.UTF8.GetString(resp);
            PluginContext.Log.Info($@"Response: {RespJson}");
        }

        /// <summary>
        /// Gets the first page without a page parameter, then requests pages 2 through num_pages
        /// and concatenates all products. When num_pages is 1 or less, the loop does not run.
        /// </summary>
        private API_Product[] List_products()
        {
            
            var query = new NameValueCollection();

            query.Add("token", _token);
            query.Add("store_department_id", _storeDepartmentId);
            _client.QueryString = query;
            var resp = _client.DownloadString("basket/products/list/");
            var RespProds = JSS.Deserialize<API_ProductList>(resp);
            int page = RespProds.num_pages;
            var allProds = new List<API_Product>();
            allProds.AddRange(RespProds.products);
            _client.QueryString.Clear();
            for (int i = 2; i <= page; i++)
            {
                var query2 = new NameValueCollection();
                query2.Add("token", _token);
                query2.Add("store_department_id", _storeDepartmentId);
                query2.Add("page", i.ToString());
                // Each page gets a fresh query that is cleared after the request, so the page
                // parameter never sticks to the shared client.
                _client.QueryString = query2;
                resp = _client.DownloadString("basket/products/list/");
                var tmpProds = JSS.Deserialize<API_ProductList>(resp).products;
                allProds.AddRange(tmpProds);
                _client.QueryString.Clear();
            }
            // resp holds only the last page fetched, so only that page is logged.
            PluginContext.Log.Info(resp);
            return allProds.ToArray();
        }

        /// <summary>
        /// Probes connectivity with a plain HTTP request and logs in if no token is held yet. It
        /// returns true on success. A failure of the probe or of the login lands in the catch and
        /// returns false.
        /// </summary>
        public bool CheckIfOnline()
        {
            try
            {
                var client = new WebClient();
                client.OpenRead(@"http://clients3.google.com/generate_204").Close();
                if (_token == null)
                {
                    _token = Login();
                }
                // The notifications fire only on a change of state, so repeated checks do not
                // repeat them.
                if (!Online)
                {
                    Online = true;
                    PluginContext.Operations.AddNotificationMessage(rm.GetString("OnOnlineMessage", Thread.CurrentThread.CurrentCulture)
                        , Settings.Default.PaymentName);
                }
                return true;
            }
            catch (Exception)
            {
                if (Online)
                {
                    Online = false;
                    PluginContext.Operations.AddWarningMessage(rm.GetString("OnOfflineMessage", Thread.CurrentThread.CurrentCulture)
                        , Settings.Default.PaymentName);
                }
                return false;
            }
        }

        /// <summary>
        /// Converts form values into a dictionary for JSON logging. With
        /// handleMultipleValuesPerKey, a key with one value maps to a string and a key with several
        /// values maps to a string array. Without it, the collection indexer's joined value is
        /// used.
        /// </summary>
        public static Dictionary<string, object> NvcToDictionary(NameValueCollection nvc, bool handleMultipleValuesPerKey)
        {
            var result = new Dictionary<string, object>();
            foreach (string key in nvc.Keys)
            {
                if (handleMultipleValuesPerKey)
                {
                    string[] values = nvc.GetValues(key);
                    if (values.Length == 1)
                    {
                        result.Add(key, values[0]);
                    }
                    else
                    {
                        result.Add(key, values);
                    }
                }
                else
                {
                    result.Add(key, nvc[key]);
                }
            }

            return result;
        }

        /// <summary>
        /// Replaces token, password, pin_code and store_department_key with "***" in place and
        /// returns the same dictionary. Callers pass a fresh copy from NvcToDictionary, so the
        /// values actually sent are not changed.
        /// </summary>
        private static Dictionary<string, object> HideSecrets(Dictionary<string, object> values)
        {
            foreach (var key in new[] { "token", "password", "pin_code", "store_department_key" })
            {
                if (values.ContainsKey(key))
                {
                    values[key] = "***";
                }
            }

            return values;
        }

    }
}
