/*
 * Talks to two remote services over HTTP: a loyalty API reached through hand-built GET and
 * multipart POST requests, and a second service reached through a shared WebClient. A session
 * token from the loyalty login is kept in a static field and used by every later loyalty call.
 * CheckIfOnline obtains that token on first success, and an 11-hour timer replaces it. Sync pushes
 * the local product-group tree and active products to the remote catalogue. Other members look up,
 * add and verify customers by phone and list gifts affordable with a bonus balance. All state is
 * static and set once by the static constructor.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Threading;
using System.Windows;
using LormeDor.Payment.SailPlay.API.Data;
using LormeDor.Payment.SailPlay.Properties;
using Newtonsoft.Json;
using Resto.Front.Api.V6;
using Resto.Front.Api.V6.Data.Assortment;
using Resto.Front.Api.V6.Data.Orders;
using Resto.Front.Api.V6.Exceptions;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {

        /// <summary>
        /// Base address for every loyalty request; relative method paths are resolved against it
        /// with Uri rules, so a path segment in it is kept only if it ends with a slash.
        /// </summary>
        private static readonly Uri Host;

        private static Timer _refreshTimer;

        /// <summary>
        /// Session token shared by all loyalty calls; it stays null until a Login succeeds, and
        /// calls made before then send a null token value.
        /// </summary>
        private static string _token;

        private static readonly string PinCode;
        private static readonly string StoreDepartmentKey;
        private static readonly string StoreDepartmentId;

        private static readonly Encoding Encoding;

        /// <summary>
        /// Applied to both the request-stream and response waits of each HttpWebRequest.
        /// </summary>
        private static readonly int RequestTimeoutMilliseconds;


        private static ResourceManager _rm;

        private static WebClient _pJclient;

        private static readonly String PjAddress;
        private static readonly String PjUsername;
        private static readonly String PjPassword;

        /// <summary>
        /// Last known connectivity state; it starts false and is compared in CheckIfOnline so that
        /// a message is shown only when the state changes.
        /// </summary>
        private static bool Online { get; set; }
        /// <summary>
        /// Set on each successful Login from the response's points_enabled field.
        /// </summary>
        public static bool Enabled { get; set; }

        /// <summary>
        /// Runs once, before first use; an unparsable SailPlay_Address makes the Uri constructor
        /// throw, and the type then cannot be initialised.
        /// </summary>
        static ApiClient()
        {
            Host = new Uri(Settings.Default.SailPlay_Address);


            PinCode = Settings.Default.SailPlay_Pin.ToString();
            StoreDepartmentKey = Settings.Default.SailPlay_DepartmentKey.ToString();
            StoreDepartmentId = Settings.Default.SailPlay_DepartmentId.ToString();
            Encoding = Encoding.UTF8;
            // 10 * 1000 = 10000 ms, i.e. ten seconds per request.
            RequestTimeoutMilliseconds = 10*1000;


            _rm = new ResourceManager("LormeDor.Payment.SailPlay.Resources.Resources", Assembly.GetExecutingAssembly());

            _pJclient = new WebClient();

            PjAddress = Settings.Default.PJSite;
            PjUsername = Settings.Default.PJUser;
            PjPassword = Settings.Default.PJPassword;
            // PJ calls pass relative paths such as "api/auth/auth", which WebClient combines with
            // this base address.
            _pJclient.BaseAddress = PjAddress;
        }

        /// <summary>
        /// Repeated calls reuse the existing timer, but each call still re-checks connectivity and
        /// may log in.
        /// </summary>
        public static void StartTimer()
        {
            // Due time and period are both 11*60*60*1000 = 39,600,000 ms, so the first refresh
            // comes 11 hours after start, not immediately.
            if (_refreshTimer == null)
                _refreshTimer = new Timer(TimerCallBack, null, 11*60*60*1000, 11*60*60*1000);
            CheckIfOnline();
        }

        private static void TimerCallBack(object o)
        {
            PluginContext.Log.Info("Refreshing token");
            // Each tick replaces the shared session token. A failed login is logged and keeps the
            // old token, since an exception thrown on the timer thread would end the till.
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
        /// Sends a GET and returns the whole response body as text; non-success statuses and
        /// timeouts surface as exceptions from GetResponse.
        /// </summary>
        private static string GetRequest(IDictionary<string, string> query, String apiMethod)
        {
            var strQuery = string.Empty;
            if (query != null && query.Count > 0)
            {
                // With keys pin_code and store_department_id the query becomes
                // "?pin_code=…&store_department_id=…"; a null or empty dictionary adds no "?".
                strQuery = "?" + string.Join("&", query.Select(prm => prm.Key + "=" + prm.Value));
            }
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(new Uri(Host, apiMethod + strQuery));
            request.Method = "GET";
            request.ContentType = "application/json";
            request.Timeout = RequestTimeoutMilliseconds;
            HttpWebResponse resp = (HttpWebResponse) request.GetResponse();
            string result = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            resp.Close();
            return result;
        }

        /// <summary>
        /// Builds a multipart/form-data body by hand, one part per key of the collection, and
        /// returns the response body as text.
        /// </summary>
        private static string PostRequest(NameValueCollection body, String apiMethod)
        {
            // The boundary is a dashed prefix plus the current tick count in hex, so it changes on
            // every call.
            string boundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            // Each part starts with CRLF, two dashes and the boundary; the first part therefore
            // begins with a bare CRLF before the first delimiter.
            byte[] boundarybytes = Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(new Uri(Host, apiMethod));
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            request.Timeout = RequestTimeoutMilliseconds;
            Stream requestStream = request.GetRequestStream();
            string formdataTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";


            // Values are written as UTF-8 text parts; a key with several values is sent as one
            // comma-joined value, which is what the NameValueCollection indexer returns.
            foreach (string key in body.Keys)
            {
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                string formitem = string.Format(formdataTemplate, key, body[key]);
                byte[] formitembytes = Encoding.UTF8.GetBytes(formitem);
                requestStream.Write(formitembytes, 0, formitembytes.Length);
            }

            // The closing delimiter carries two extra dashes after the boundary; without it the
            // server cannot tell where the last part ends.
            byte[] trailer = Encoding.ASCII.GetBytes("\r\n--" + boundary + "--\r\n");
            requestStream.Write(trailer, 0, trailer.Length);

            requestStream.Close();

            HttpWebResponse resp = (HttpWebResponse) request.GetResponse();
            string result = new StreamReader(resp.GetResponseStream()).ReadToEnd();
            resp.Close();
            return result;
        }

        /// <summary>
        /// Returns true only if the probe address opens and, when there is no token yet, the login
        /// also succeeds; any exception along the way counts as offline.
        /// </summary>
        public static bool CheckIfOnline()
        {
            try
            {
                WebClient probe = new WebClient();
                probe.OpenRead(Settings.Default.OnlineCheck_Address).Close();
                // Only the first successful check logs in; later checks leave token renewal to the
                // timer.
                if (_token == null)
                {
                    _token = Login();
                }

                // Because Online starts false, the first successful check always shows the online
                // notice.
                if (!Online)
                {
                    Online = true;
                    PluginContext.Operations.AddNotificationMessage(
                        _rm.GetString("OnOnlineMessage", Thread.CurrentThread.CurrentCulture), Settings.Default.PaymentName);
                }
                return true;
            }
            catch (Exception)
            {
                // A failure while already offline shows nothing, so the warning appears once per
                // drop in connectivity.
                if (Online)
                {
                    Online = false;
                    PluginContext.Operations.AddWarningMessage(
                        _rm.GetString("OnOfflineMessage", Thread.CurrentThread.CurrentCulture), Settings.Default.PaymentName);
                }
                return false;
            }
        }

        /// <summary>
        /// Logs in to the PJ service with a form POST and returns the "token" field of the JSON
        /// reply; only the username is written to the log.
        /// </summary>
        private static string PJlogin()
        {
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("username", PjUsername);
            parameters.Add("password", PjPassword);
            
            
            PluginContext.Log.Info(@"PJ Login:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(new Dictionary<string, string> { { "username", PjUsername } }));
            byte[] respBytes = _pJclient.UploadValues("api/auth/auth", parameters);
            var respStr = Encoding.UTF8.GetString(respBytes);
            PluginContext.Log.Info(@"Response: " + respStr);
            dynamic response = JsonConvert.DeserializeObject(respStr);
            return response["token"];
        }

        /// <summary>
        /// Logs in afresh on each call; a login failure propagates to the caller because it happens
        /// outside the try, while failures in the lookup return false.
        /// </summary>
        public static bool PJ_userExists(string userPhone)
        {
            NameValueCollection parameters = new NameValueCollection();
            var token = PJlogin();
            // Normalises to "+7…" form: "89161234567" and "79161234567" both become
            // "+79161234567", "9161234567" gets "+7" prefixed, and input already starting with "+"
            // is kept.
            var phoneNumber = userPhone.StartsWith("+") ? userPhone : userPhone.StartsWith("7") ? "+" + userPhone : userPhone.StartsWith("8") ? "+7" + userPhone.Substring(1) : "+7" + userPhone;
            parameters.Add("token", token);
            parameters.Add("phone", phoneNumber);
            try
            {
                byte[] respBytes = _pJclient.UploadValues("api/user/list", parameters);
                PluginContext.Log.Info(@"Trying to find user PJ");
                var respStr = Encoding.UTF8.GetString(respBytes);
                var users = JsonConvert.DeserializeObject<List<PjUser>>(respStr);
                PluginContext.Log.Info(respStr);
                // Any non-empty user list counts as a match.
                return users.Any();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Uses the same phone normalisation as PJ_userExists and a new PJ token; the reply is
        /// ignored and failures propagate.
        /// </summary>
        public static void PJaddUser(string userPhone)
        {
            NameValueCollection parameters = new NameValueCollection();
            var phoneNumber = userPhone.StartsWith("+") ? userPhone : userPhone.StartsWith("7") ? "+" + userPhone : userPhone.StartsWith("8") ? "+7" + userPhone.Substring(1) : "+7" + userPhone;
            parameters.Add("token", PJlogin());
            // The first name is sent as a single space.
            parameters.Add("firstName", " ");
            parameters.Add("phone", phoneNumber);
            _pJclient.UploadValues("api/user/create", parameters);
        }

        /// <summary>
        /// The PJ lookup is tried first; only when it reports no user is the loyalty service asked,
        /// where a user Id of 0 means not found.
        /// </summary>
        public static bool TryGetUserSafe(string userPhone)
        {
            if (PJ_userExists(userPhone))
            {
                return true;
            }

            return GetUserByPhone(userPhone).Id != 0;
        }

        /// <summary>
        /// Logs in with the configured pin and department values, records points_enabled in Enabled
        /// and returns the token; any failure propagates.
        /// </summary>
        private static string Login()
        {
                Dictionary<String, String> query = new Dictionary<string, string>();
                query.Add("pin_code", PinCode);
                query.Add("store_department_key", StoreDepartmentKey);
                query.Add("store_department_id", StoreDepartmentId);
                    PluginContext.Log.Info(@"Login:");
                    PluginContext.Log.Info(@"Query:");
                    // The pin code and department key are masked as "***" in the log, leaving the
                    // department id readable.
                    PluginContext.Log.Info(JsonConvert.SerializeObject(query.ToDictionary(p => p.Key, p => p.Key == "pin_code" || p.Key == "store_department_key" ? "***" : p.Value)));
                    var result = GetRequest(query, "login/");
                    PluginContext.Log.Info(@"Response: " + result);
                    dynamic jsonResult = JsonConvert.DeserializeObject(result);
                    string token = jsonResult["token"];
                    Enabled = Convert.ToBoolean(jsonResult["points_enabled"]);
                    return token;
        }

        /// <summary>
        /// Walks the local group tree depth-first, matching each group to a remote category whose
        /// Sku is the group's Id as text.
        /// </summary>
        public static void SyncGroups(List<IProductGroup> groups, ApiCategory[] remoteCategoryList)
        {
            foreach (var group in groups)
            {
                // SingleOrDefault throws if two remote categories share the same Sku.
                var result = remoteCategoryList.SingleOrDefault(cat => cat.Sku == group.Id.ToString());
                if (result == null)
                {
                    PluginContext.Log.Info(group.Name);
                    // Top-level groups have no parent, so a null parent Id is passed.
                    Add_category(group.Id, group.Name, group.TryGetParent(PluginContext.Operations)?.Id);
                }
                else
                {
                    if (result.Name != group.Name)
                    {
                        Update_category(group.Id, group.Name, group.TryGetParent(PluginContext.Operations)?.Id);
                    }
                }
                // Children are handled after their parent is added, so a parent category exists
                // remotely before its children name it.
                var childGrps = group.TryGetChildGroups(PluginContext.Operations).ToList();
                if (childGrps != null)
                    SyncGroups(childGrps, remoteCategoryList);
            }
        }
        
        /// <summary>
        /// Fetches the remote category and product lists once, then syncs the group tree from its
        /// roots and finally every active product against those snapshots.
        /// </summary>
        public static void Sync()
        {
            CheckIfOnline();
            var remoteCategoryList = list_categories();
            var remoteProdList = List_products();
            // Roots are the groups with no parent; SyncGroups reaches the rest through recursion.
            var catList = PluginContext.Operations.GetProductGroups().Where(p => p.TryGetParent(PluginContext.Operations) == null).ToList();
            SyncGroups(catList, remoteCategoryList);
            foreach (var product in PluginContext.Operations.GetActiveProducts())
            {
                // Products match remote entries by Id as text; duplicate Skus in the remote list
                // make SingleOrDefault throw.
                var result = remoteProdList.SingleOrDefault(p => p.Sku == product.Id.ToString());
                if (result == null)
                {
                    PluginContext.Log.Info(product.Name + " " + product.Id.ToString());
                    Add_product(product.Id, product.Name, product.Price, product.TryGetParent(PluginContext.Operations)?.Id);
                }
                else
                {
                    // A product is re-sent when any disjunct holds; in the last one a remote
                    // category of "default" is not treated as a mismatch with the local parent.
                    if (result.Name != product.Name || result.Price != product.Price ^
                        (result.Price == null && product.Price==Decimal.Zero)||
                        (result.CategorySku != product.TryGetParent(PluginContext.Operations)?.Id.ToString() && result.CategorySku!="default"))
                    {
                        PluginContext.Log.Info(product.Name + " " + product.Id.ToString());
                        Update_product(product.Id, product.Name, product.Price, product.TryGetParent(PluginContext.Operations)?.Id);
                    }
                }
            }
        }

        /// <summary>
        /// Returns order-suitable products whose Id matches the Sku of a remote gift costing at
        /// most the given bonuses and whose own price is also within the bonuses.
        /// </summary>
        public static List<IProduct> Available_gifts(decimal bonuses,IOrder order)
        {
            Dictionary<String, String> query = new Dictionary<string, string>();
            query.Add("token", _token);
            query.Add("store_department_id", StoreDepartmentId);
            var result = GetRequest(query, "gifts/list/");
            ApiGiftList gifts = JsonConvert.DeserializeObject<ApiGiftList>(result);
            List<ApiGift> availableGifts = new List<ApiGift>();
            // With bonuses 100, a gift costing 80 points passes here and one costing 120 is
            // dropped.
            foreach (var gift in gifts.Gifts.Where(g => g.Points <= bonuses))
            {
                availableGifts.Add(gift);
            }

            // Products priced above the bonus balance are excluded even when a matching gift's
            // point cost fits.
            var products = OperationServiceExtensions.GetSuitableProductsForOrder(PluginContext.Operations,order).Where(p => p.Price <= bonuses).ToList();
            List<IProduct> suitableGifts = new List<IProduct>();
            PluginContext.Log.Info("Available gifts: ");
            foreach (var gift in availableGifts)
            {
               foreach (var product in products)
               {
                   // A product is added once for each matching gift, so two gifts with the same
                   // Sku list it twice.
                   if (gift.Sku.Equals(product.Id.ToString()))
                   {
                       suitableGifts.Add(product);
                       PluginContext.Log.Info(gift.Name + " " + gift.Sku + " " + gift.Points + " " + gift.Description);
                   }
               }
            }
            return suitableGifts;
        }

        /// <summary>
        /// Posts the phone to users/info/ and returns the deserialised reply; network and HTTP
        /// errors propagate.
        /// </summary>
        public static ApiUser GetUserByPhone(string userPhone)
        {
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("user_phone", userPhone);
            PluginContext.Log.Info(@"Getting User:");
            // The true flag passed to NvcToDictionary selects what is written to the log.
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parameters, true))));
                var response = PostRequest(parameters, "users/info/");
                ApiUser resultUser;
            
                resultUser = JsonConvert.DeserializeObject<ApiUser>(response);
            PluginContext.Log.Info("Response: " + response);
            return resultUser;
        }
        
        /// <summary>
        /// Same users/info/ call as GetUserByPhone, keyed by user_id instead of user_phone.
        /// </summary>
        public static ApiUser GetUserById(string userId)
        {
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("user_id", userId);
            PluginContext.Log.Info(@"Getting User:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parameters, true))));
            var response = PostRequest(parameters, "users/info/");
            ApiUser resultUser;
            
            resultUser = JsonConvert.DeserializeObject<ApiUser>(response);
            PluginContext.Log.Info("Response: " + response);
            return resultUser;
        }

        /// <summary>
        /// Registers the phone with the loyalty service; the reply is only logged, not checked.
        /// </summary>
        public static void AddUser(string phone)
        {
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("phone", phone);
            PluginContext.Log.Info(@"Add user:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parameters, true))));
            var respStr = PostRequest(parameters, "users/add/");
            PluginContext.Log.Info(@"Response: " + respStr);
        }

        /// <summary>
        /// Asks the service to send an SMS code and returns that code as an int so the caller can
        /// compare it with what the customer enters.
        /// </summary>
        public static int VerifyUserPhone(string phone)
        {
            NameValueCollection parameters = new NameValueCollection();
            parameters.Add("token", _token);
            parameters.Add("store_department_id", StoreDepartmentId);
            parameters.Add("phone", phone);
            // The localised prompt is followed by the literal text "$[sms_code]".
            parameters.Add("text", _rm.GetString("ConfirmCode", Thread.CurrentThread.CurrentCulture) + "$[sms_code]");
            PluginContext.Log.Info(@"Send sms:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(parameters, true))));
            var respStr = PostRequest(parameters, "users/sms-code/");
            ApiSmsReply reply = JsonConvert.DeserializeObject<ApiSmsReply>(respStr);
            PluginContext.Log.Info(@"Response: " + reply.Status);
            // Any status other than "ok" raises PaymentActionFailedException with the localised
            // ErrorSms text.
            if (reply.Status != "ok")
            {
                throw new PaymentActionFailedException(
                    _rm.GetString("ErrorSms", Thread.CurrentThread.CurrentCulture));
            }
            else
            {
                PluginContext.Log.Info(@"SMS code sent");
                // If the code arrives as text, Convert.ToInt32 drops leading zeros, e.g. "0427"
                // returns 427.
                return Convert.ToInt32(reply.Sms_code);
            }
        }
    }
}
