/*
 * Sends calls to the loyalty service for deleting a purchase, issuing and cancelling gifts, and
 * adding, editing and listing catalogue categories and products. Each call builds a form that
 * carries the shared token and store department id. The calls that change data log a masked copy
 * of that form, built by NvcToDictionary and WithoutToken, and then post it. DeletePurchase writes
 * its own multipart body; all the other calls go through PostRequest. Responses are logged as
 * received, then either read for a status, parsed into arrays or left unchecked, and product
 * listing collects every page the service reports.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Collections.Specialized;
using Newtonsoft.Json;
using Resto.Front.Api.V6.Exceptions;
using Resto.Front.Api.V6;
using System.Resources;

using System.Threading;
using System.Globalization;
using LormeDor.Payment.SailPlay.API.Data;
using System.Reactive;

namespace LormeDor.Payment.SailPlay.SailPlay.API
{
    public partial class ApiClient
    {
        /// <summary>
        /// Throws PaymentActionFailedException when the service answers with a status other than
        /// "ok", unless its status_code is -4001, in which case the method returns as if the call
        /// succeeded.
        /// </summary>
        public static void DeletePurchase(string orderId)
        {
            var data = new Dictionary<string, object>
            {
                {"order_num", orderId},
                {"token", _token},
                {"store_department_id", StoreDepartmentId}
            };

            PluginContext.Log.Info("Deleting Purchase:");
            // The logged dictionary is a copy because WithoutToken overwrites values in place, and
            // the real token in data must still reach the request body.
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(new Dictionary<string, object>(data))));
            // The boundary is the current tick count in hex after a run of dashes, so it changes
            // with each call.
            var formDataBoundary = "---------------------------" + DateTime.Now.Ticks.ToString("x");
            var boundarybytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "\r\n");


            var request = (HttpWebRequest)WebRequest.Create(new Uri(Host, "../v1/purchases/delete/"));
            // Метод запроса.
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + formDataBoundary;
            request.Timeout = RequestTimeoutMilliseconds;
            var requestStream = request.GetRequestStream();
            // A part has its header, a blank line, then the value; its delimiter comes from
            // boundarybytes written before it.
            const string formItemTemplate = "Content-Disposition: form-data; name=\"{0}\"\r\n\r\n{1}";

            foreach (var key in data.Keys)
            {
                requestStream.Write(boundarybytes, 0, boundarybytes.Length);
                // The value is formatted with string.Format, so each object in data ends up as its
                // ToString text.
                var formItem = string.Format(formItemTemplate, key, data[key]);
                var formItemBytes = System.Text.Encoding.UTF8.GetBytes(formItem);
                requestStream.Write(formItemBytes, 0, formItemBytes.Length);
            }
            // The closing delimiter ends with "--"; without it the body has no end marker.
            var trailer = System.Text.Encoding.ASCII.GetBytes("\r\n--" + formDataBoundary + "--\r\n");
            requestStream.Write(trailer, 0, trailer.Length);
            // The body must be complete and the stream closed before GetResponse sends the request
            // and waits for the reply.
            requestStream.Close();

            // HttpWebRequest raises a WebException for a non-success HTTP status, so such replies
            // never reach the status check below.
            var response = (HttpWebResponse)request.GetResponse();


            var result = new StreamReader(response.GetResponseStream()).ReadToEnd();
            response.Close();
            PluginContext.Log.Info($"Response: {result}");
            dynamic objResult = JsonConvert.DeserializeObject(result);
            if (objResult.status != "ok")
            {
                if (objResult.status_code != -4001)
                {
                    throw new PaymentActionFailedException(_rm.GetString("ErrorDeleting", Thread.CurrentThread.CurrentCulture));
                }
            }
        }

        /// <summary>
        /// Returns true only when the reply status is "ok"; any other status gives false rather
        /// than an exception. giftOrderNum is the id that DeleteGift later takes to cancel the same
        /// gift.
        /// </summary>
        public static bool GetGift(string userId, string skuId, Guid giftOrderNum)
        {
            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId},
                {"user_id", userId},
                {"sku", skuId},
                {"order_num", giftOrderNum.ToString()}
            };

            PluginContext.Log.Info("Getting Gift:");
            // NvcToDictionary builds a new dictionary, so masking it leaves the token in data
            // untouched.
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "gifts/purchases/new/");
            PluginContext.Log.Info($"Response: {result}");
            dynamic objResult = JsonConvert.DeserializeObject(result);
            return (objResult.status == "ok");
        }

        /// <summary>
        /// The reply is only logged; a failed cancellation raises nothing here.
        /// </summary>
        public static void DeleteGift(Guid giftOrderNum)
        {
            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId},
                {"order_num", giftOrderNum.ToString()}
            };

            PluginContext.Log.Info("Deleting Gift:");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "gifts/purchases/delete/");
            PluginContext.Log.Info($"Response: {result}");
        }

        private static void Add_category(Guid uuid, string name, Guid? parent)
        {
            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId},
                {"sku", uuid.ToString()},
                {"name", name}
            };
            // parent_sku is sent only for a nested category; a top-level one omits the field.
            if (parent != null)
            {
                data.Add("parent_sku", parent.Value.ToString());
            }

            PluginContext.Log.Info("Adding Category");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "basket/categories/add/");
            PluginContext.Log.Info($"Response: {result}");
        }

        private static void Update_category(Guid uuid, string name, Guid? parent)
        {

            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId},
                {"sku", uuid.ToString()},
                {"name", name},
            };
            if (parent != null)
            {
                data.Add("parent_sku", parent.Value.ToString());
            }

            PluginContext.Log.Info("Updating Category");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "basket/categories/edit/");
            PluginContext.Log.Info($"Response: {result}");
        }

        /// <summary>
        /// Makes one request with no page field and returns the Categories array as parsed, without
        /// paging.
        /// </summary>
        private static ApiCategory[] list_categories()
        {
            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId}
            };

            var result = PostRequest(data, "basket/categories/list/");


            var apiResult = JsonConvert.DeserializeObject<ApiCategoryList>(result);

            return apiResult.Categories;
        }

        private static void Add_product(Guid uuid, string name, decimal price, Guid? category)
        {
            var data = new NameValueCollection()
            {
                { "token", _token},
                { "store_department_id", StoreDepartmentId},
                { "sku", uuid.ToString()},
                { "name", name},
                { "price", price.ToString("0.00", CultureInfo.InvariantCulture) },
            };
            if (category != null)
            {
                data.Add("category_sku", category.Value.ToString());
            }

            PluginContext.Log.Info("Adding Product");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "basket/products/add/");
            PluginContext.Log.Info($"Response: {result}");
        }

        private static void Update_product(Guid uuid, string name, decimal price, Guid? category)
        {
            var data = new NameValueCollection()
            {
                { "token", _token},
                { "store_department_id", StoreDepartmentId},
                { "sku", uuid.ToString()},
                { "name", name},
                { "price", price.ToString("0.00", CultureInfo.InvariantCulture) },
            };
            if (category != null)
            {
                data.Add("category_sku", category.Value.ToString());
            }

            PluginContext.Log.Info("Updating Product");
            PluginContext.Log.Info(JsonConvert.SerializeObject(WithoutToken(NvcToDictionary(data, true))));

            var result = PostRequest(data, "basket/products/edit/");
            PluginContext.Log.Info($"Response: {result}");
        }

        

        /// <summary>
        /// The first request has no page field, and its NumPages drives the loop below.
        /// </summary>
        private static ApiProduct[] List_products()
        {
            var data = new NameValueCollection
            {
                {"token", _token},
                {"store_department_id", StoreDepartmentId}
            };

            var result = PostRequest(data, "basket/products/list/");

            
            var apiResult = JsonConvert.DeserializeObject<ApiProductList>(result);
            var pages = apiResult.NumPages;
            var products = new List<ApiProduct>();
            products.AddRange(apiResult.Products);
            // Pages start at 2 because the first reply already supplied page 1; when NumPages is 1
            // or 0, no further requests are made.
            for (var i = 2; i <= pages; i++)
            {
                // Each page request repeats the token and department id and adds the page number.
                var pageData = new NameValueCollection
                {
                    {"token", _token},
                    {"store_department_id", StoreDepartmentId},
                    {"page", i.ToString()}
                };

                result = PostRequest(pageData, "basket/products/list/");

                
                var pageResult = JsonConvert.DeserializeObject<ApiProductList>(result);
                products.AddRange(pageResult.Products);
            }
            return products.ToArray();
        }

        /// <summary>
        /// When handleMultipleValuesPerKey is false, the indexer joins repeated values with commas:
        /// a key added with "1" and "2" becomes "1,2", but becomes a string array when the flag is
        /// true.
        /// </summary>
        private static Dictionary<string, object> NvcToDictionary(NameValueCollection nvc, bool handleMultipleValuesPerKey)
        {
            var result = new Dictionary<string, object>();
            foreach (string key in nvc.Keys)
            {
                if (handleMultipleValuesPerKey)
                {
                    var values = nvc.GetValues(key);
                    // A key with a single value is stored as a plain string, so the logged JSON
                    // shows a scalar instead of a one-element array.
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
        /// Masks the token and the PIN code in the dictionary passed in and returns that same
        /// instance. Pass a copy if the original is still needed.
        /// </summary>
        private static Dictionary<string, object> WithoutToken(Dictionary<string, object> values)
        {
            // Only keys already present are replaced; the method never adds "token" or "pin_code"
            // to a dictionary that lacks them.
            if (values.ContainsKey("token"))
            {
                values["token"] = "***";
            }
            if (values.ContainsKey("pin_code"))
            {
                values["pin_code"] = "***";
            }
            return values;
        }
    }
}
