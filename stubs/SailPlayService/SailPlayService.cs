// Stand-in for the SailPlay loyalty service (API v2, and v1 purchases/delete/), the shop website and
// the reachability probe, on 127.0.0.1. State lives in memory, seeded from seed.json beside it; every
// call does its work on that state. Start: SailPlayService.exe PORT [DATA_FILE].
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;

namespace SailPlayStandIn
{
    public sealed class SailPlayService
    {
        public readonly Seed Data;
        public readonly List<Member> Members = new List<Member>();
        public readonly List<string> SiteUsers = new List<string>();
        public readonly Dictionary<int, Cart> Carts = new Dictionary<int, Cart>();
        public readonly Dictionary<string, Purchase> Purchases = new Dictionary<string, Purchase>();
        public readonly Dictionary<string, Purchase> GiftPurchases = new Dictionary<string, Purchase>();
        public readonly Dictionary<string, CatalogEntry> Categories = new Dictionary<string, CatalogEntry>();
        public readonly Dictionary<string, CatalogEntry> Products = new Dictionary<string, CatalogEntry>();
        public readonly List<string> Calls = new List<string>();
        public readonly List<string> SentSms = new List<string>();

        private readonly HashSet<string> _tokens = new HashSet<string>();
        private readonly HashSet<string> _siteTokens = new HashSet<string>();
        private readonly Random _random = new Random();
        private HttpListener _listener;
        private int _port;

        public SailPlayService(string dataFile)
        {
            var settings = new JsonSerializerSettings { ContractResolver = new DefaultContractResolver { NamingStrategy = new SnakeCaseNamingStrategy() } };
            Data = JsonConvert.DeserializeObject<Seed>(File.ReadAllText(dataFile), settings);
            foreach (var seeded in Data.Members)
            {
                var member = AddMember(seeded.Phone, seeded.FirstName, seeded.LastName, seeded.MiddleName);
                member.Confirmed = seeded.Points;
                if (seeded.OnSite)
                    SiteUsers.Add(member.Phone);
            }
            foreach (var order in Data.WebsiteOrders)
            {
                var cart = NewCart(new[] { new Line { Sku = "website", Price = order.Sum, Quantity = 1 } }, null);
                AddPurchase(order.Number, FindMember(order.Phone) ?? AddMember(order.Phone, "", "", ""), cart, false);
            }
        }

        public static void Main(string[] args)
        {
            var dataFile = args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "seed.json");
            new SailPlayService(dataFile).Start(int.Parse(args[0]));
            Console.WriteLine("SailPlay stand-in listening on http://127.0.0.1:" + args[0] + "/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start(int port)
        {
            _port = port;
            _listener = new HttpListener();
            _listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            _listener.Start();
            var listener = _listener;
            new Thread(() => Listen(listener)) { IsBackground = true }.Start();
        }

        /// <summary>Closes the port, so that the till sees the service as unreachable; Start opens it again.</summary>
        public void Stop() => _listener.Close();

        public void Restart() => Start(_port);

        private void Listen(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Serve(context);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Stand-in error: " + e);
                    context.Response.StatusCode = 500;
                    context.Response.Close();
                }
            }
        }

        private void Serve(HttpListenerContext context)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.TrimStart('/');
            var form = new NameValueCollection(request.QueryString);
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                ReadForm(request.ContentType ?? "", reader.ReadToEnd(), form);

            int status = 200;
            JToken reply;
            lock (this)
            {
                Calls.Add(path);
                reply = path.StartsWith("api/v2/") || path.StartsWith("api/v1/")
                    ? SailPlay(path.Substring(7), path.StartsWith("api/v1/"), form)
                    : Website(path, form, ref status);
            }
            var response = context.Response;
            response.StatusCode = status;
            response.KeepAlive = false;
            if (reply != null)
            {
                var bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                response.ContentType = "application/json; charset=utf-8";
                response.ContentLength64 = bytes.Length;
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            response.Close();
        }

        private static void ReadForm(string contentType, string body, NameValueCollection form)
        {
            if (contentType.StartsWith("multipart/form-data"))
            {
                var boundary = "--" + contentType.Substring(contentType.IndexOf("boundary=", StringComparison.Ordinal) + 9);
                foreach (var part in body.Split(new[] { boundary }, StringSplitOptions.None))
                {
                    var headerEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headerEnd < 0)
                        continue;
                    var nameStart = part.IndexOf("name=\"", StringComparison.Ordinal) + 6;
                    var name = part.Substring(nameStart, part.IndexOf('"', nameStart) - nameStart);
                    var value = part.Substring(headerEnd + 4);
                    form.Add(name, value.EndsWith("\r\n") ? value.Substring(0, value.Length - 2) : value);
                }
            }
            else if (contentType.StartsWith("application/x-www-form-urlencoded"))
            {
                foreach (var pair in body.Split('&').Where(p => p.Length > 0))
                {
                    var parts = pair.Split(new[] { '=' }, 2);
                    form.Add(Unescape(parts[0]), parts.Length > 1 ? Unescape(parts[1]) : "");
                }
            }
        }

        private static string Unescape(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));

        private JToken SailPlay(string method, bool v1, NameValueCollection p)
        {
            var department = Data.Department;
            if (method == "login/")
            {
                if (p["pin_code"] != department.Pin.ToString() || p["store_department_key"] != department.Key.ToString()
                    || p["store_department_id"] != department.Id.ToString())
                    return Error(-1000, "Wrong pin code or department");
                var token = Guid.NewGuid().ToString("N");
                _tokens.Add(token);
                return new JObject { ["status"] = "ok", ["token"] = token, ["points_enabled"] = department.PointsEnabled };
            }
            if (p["token"] == null || !_tokens.Contains(p["token"]) || p["store_department_id"] != department.Id.ToString())
                return Error(-1001, "Invalid token");

            Member user;
            Purchase purchase;
            CatalogEntry entry;
            switch ((v1 ? "v1 " : "") + method)
            {
                case "users/info/":
                    user = p["user_id"] != null ? Members.FirstOrDefault(m => m.Id.ToString() == p["user_id"]) : FindMember(p["user_phone"]);
                    return user == null ? Error(-2002, "User not found") : UserJson(user);
                case "users/add/":
                    return FindMember(p["phone"]) != null ? Error(-2003, "User already exists") : UserJson(AddMember(p["phone"], "", "", ""));
                case "users/sms-code/":
                    if (FindMember(p["phone"]) == null)
                        return Error(-2002, "User not found");
                    // The SMS text is only recorded in SentSms and printed; unlike SailPlay, no
                    // message is sent to the phone.
                    var code = _random.Next(1000, 10000).ToString();
                    var sms = p["text"].Replace("$[sms_code]", code);
                    SentSms.Add(sms);
                    Console.WriteLine("SMS to " + p["phone"] + ": " + sms);
                    return new JObject { ["status"] = "ok", ["sms_code"] = code };
                case "marketing-actions/calc/":
                    user = string.IsNullOrEmpty(p["user_id"]) ? null : Members.FirstOrDefault(m => m.Id.ToString() == p["user_id"]);
                    if (user == null && !string.IsNullOrEmpty(p["user_id"]))
                        return Error(-2002, "User not found");
                    var lines = JObject.Parse(p["cart"]).Properties().Select(position => new Line
                    {
                        Sku = (string)position.Value["sku"],
                        Price = Number(position.Value["price"]),
                        Quantity = Number(position.Value["quantity"]),
                        DiscountPoints = Number(position.Value["discount_points"])
                    });
                    return new JObject { ["status"] = "ok", ["cart"] = CartJson(NewCart(lines, user)) };
                case "purchases/new/":
                    if (!int.TryParse(p["cart_id"], out var cartId) || !Carts.ContainsKey(cartId))
                        return Error(-3001, "Cart not found");
                    if (Purchases.ContainsKey(p["order_num"]))
                        return Error(-3006, "Purchase with this order number already exists");
                    user = !string.IsNullOrEmpty(p["user_id"]) ? Members.FirstOrDefault(m => m.Id.ToString() == p["user_id"])
                        : string.IsNullOrEmpty(p["user_phone"]) ? null : FindMember(p["user_phone"]) ?? AddMember(p["user_phone"], "", "", "");
                    if (user == null && !string.IsNullOrEmpty(p["user_id"]))
                        return Error(-2002, "User not found");
                    var spent = Carts[cartId].DiscountPoints;
                    if (spent > 0 && (user == null || user.Confirmed < spent))
                        return Error(-3010, "Not enough points");
                    return PurchaseJson(AddPurchase(p["order_num"], user, Carts[cartId], p["force_complete"] == "1"));
                case "purchases/get/":
                    return Purchases.TryGetValue(p["order_num"] ?? "", out purchase) ? PurchaseJson(purchase) : Error(-3004, "Purchase not found");
                case "purchases/confirm/":
                    if (!Purchases.TryGetValue(p["order_num"] ?? "", out purchase))
                        return Error(-3004, "Purchase not found");
                    if (!purchase.Completed && purchase.User != null)
                    {
                        purchase.User.Unconfirmed -= purchase.PointsDelta;
                        purchase.User.Confirmed += purchase.PointsDelta;
                    }
                    purchase.Completed = true;
                    return Ok();
                case "v1 purchases/delete/":
                    if (!Purchases.TryGetValue(p["order_num"] ?? "", out purchase))
                        return Error(-4001, "Purchase not found");
                    if (purchase.User != null && purchase.Completed && purchase.User.Confirmed + purchase.Cart.DiscountPoints < purchase.PointsDelta)
                        return Error(-4002, "Not enough points to take back the accrual");
                    Purchases.Remove(purchase.OrderNum);
                    if (purchase.User != null)
                    {
                        Refund(purchase.User, purchase.Cart.DiscountPoints);
                        if (purchase.Completed)
                            purchase.User.Confirmed -= purchase.PointsDelta;
                        else
                            purchase.User.Unconfirmed -= purchase.PointsDelta;
                    }
                    return Ok();
                case "gifts/list/":
                    return new JObject
                    {
                        ["status"] = "ok",
                        ["gifts"] = new JArray(Data.Gifts.Select(g => new JObject { ["id"] = g.Sku, ["sku"] = g.Sku, ["name"] = g.Name, ["points"] = g.Points, ["description"] = "" }))
                    };
                case "gifts/purchases/new/":
                    user = Members.FirstOrDefault(m => m.Id.ToString() == p["user_id"]);
                    var gift = Data.Gifts.FirstOrDefault(g => g.Sku == p["sku"]);
                    if (user == null || gift == null || GiftPurchases.ContainsKey(p["order_num"]))
                        return Error(-3020, "Unknown user, gift or gift order number");
                    if (user.Confirmed < gift.Points)
                        return Error(-3010, "Not enough points");
                    user.Confirmed -= gift.Points;
                    user.Spent += gift.Points;
                    GiftPurchases[p["order_num"]] = new Purchase { OrderNum = p["order_num"], User = user, PointsDelta = gift.Points };
                    return Ok();
                case "gifts/purchases/delete/":
                    if (!GiftPurchases.TryGetValue(p["order_num"] ?? "", out purchase))
                        return Error(-3004, "Gift purchase not found");
                    GiftPurchases.Remove(purchase.OrderNum);
                    Refund(purchase.User, purchase.PointsDelta);
                    return Ok();
                case "basket/categories/list/":
                    return new JObject
                    {
                        ["status"] = "ok",
                        ["categories"] = new JArray(Categories.Values.Select(c => new JObject { ["sku"] = c.Sku, ["name"] = c.Name, ["parent_sku"] = c.ParentSku }))
                    };
                case "basket/categories/add/":
                case "basket/categories/edit/":
                    var adding = method.EndsWith("add/");
                    if (Categories.ContainsKey(p["sku"]) == adding)
                        return Error(-6001, adding ? "Category already exists" : "Category not found");
                    if (p["parent_sku"] != null && !Categories.ContainsKey(p["parent_sku"]))
                        return Error(-6002, "Parent category not found");
                    Categories[p["sku"]] = new CatalogEntry { Sku = p["sku"], Name = p["name"], ParentSku = p["parent_sku"] };
                    return Ok();
                case "basket/products/list/":
                    var page = p["page"] == null ? 1 : int.Parse(p["page"]);
                    var perPage = Data.ProductsPerPage;
                    var items = Products.Values.Skip((page - 1) * perPage).Take(perPage).ToList();
                    return new JObject
                    {
                        ["status"] = "ok",
                        ["num_pages"] = Math.Max(1, (Products.Count + perPage - 1) / perPage),
                        ["total_products_count"] = Products.Count,
                        ["items_per_page"] = perPage,
                        ["products_count"] = items.Count,
                        ["products"] = new JArray(items.Select(i => new JObject { ["sku"] = i.Sku, ["name"] = i.Name, ["price"] = i.Price, ["category_sku"] = i.ParentSku }))
                    };
                case "basket/products/add/":
                case "basket/products/edit/":
                    adding = method.EndsWith("add/");
                    if (Products.TryGetValue(p["sku"], out entry) == adding)
                        return Error(-6001, adding ? "Product already exists" : "Product not found");
                    if (p["category_sku"] != null && !Categories.ContainsKey(p["category_sku"]))
                        return Error(-6002, "Category not found");
                    Products[p["sku"]] = new CatalogEntry
                    {
                        Sku = p["sku"],
                        Name = p["name"],
                        Price = decimal.Parse(p["price"], CultureInfo.InvariantCulture),
                        ParentSku = p["category_sku"] ?? entry?.ParentSku ?? "default"
                    };
                    return Ok();
                default:
                    return Error(-1, "Unknown method " + method);
            }
        }

        private JToken Website(string path, NameValueCollection p, ref int status)
        {
            switch (path)
            {
                case "generate_204":
                    status = 204;
                    return null;
                case "api/auth/auth":
                    if (p["username"] != Data.Shop.Username || p["password"] != Data.Shop.Password)
                        break;
                    var token = Guid.NewGuid().ToString("N");
                    _siteTokens.Add(token);
                    return new JObject { ["token"] = token };
                case "api/user/list":
                case "api/user/create":
                    if (p["token"] == null || !_siteTokens.Contains(p["token"]))
                        break;
                    var phone = Normalize(p["phone"]);
                    if (path == "api/user/list")
                        return new JArray(SiteUsers.Where(u => u == phone).Select(u => new JObject { ["Id"] = u }));
                    if (!SiteUsers.Contains(phone))
                        SiteUsers.Add(phone);
                    if (FindMember(phone) == null)
                        AddMember(phone, (p["firstName"] ?? "").Trim(), "", "");
                    return new JObject { ["Id"] = phone };
                case "api/iiko/clientNumber":
                    var order = Data.WebsiteOrders.FirstOrDefault(o => o.IikoId == p["iikoId"]);
                    status = order == null ? 404 : 200;
                    return order == null ? null : new JObject { ["Number"] = order.Number };
            }
            status = 401;
            return new JObject { ["error"] = "Unauthorized" };
        }

        private static JObject Ok() => new JObject { ["status"] = "ok" };

        private static JObject Error(int code, string message) =>
            new JObject { ["status"] = "error", ["status_code"] = code, ["message"] = message };

        private static decimal Number(JToken value) =>
            value == null ? 0 : decimal.Parse(value.ToString(), CultureInfo.InvariantCulture);

        /// <summary>Phones are kept as 11 digits starting with 7: "+7 916…", "8916…" and "916…" are one number.</summary>
        private static string Normalize(string phone)
        {
            var digits = new string((phone ?? "").Where(char.IsDigit).ToArray());
            if (digits.Length == 10)
                return "7" + digits;
            return digits.Length == 11 && digits[0] == '8' ? "7" + digits.Substring(1) : digits;
        }

        private Member FindMember(string phone) => Members.FirstOrDefault(m => m.Phone == Normalize(phone));

        public Member AddMember(string phone, string firstName, string lastName, string middleName)
        {
            var member = new Member { Id = 100 + Members.Count, Phone = Normalize(phone), FirstName = firstName, LastName = lastName, MiddleName = middleName };
            Members.Add(member);
            return member;
        }

        private static void Refund(Member user, decimal points)
        {
            user.Confirmed += points;
            user.Spent -= points;
        }

        /// <summary>Each line may take points up to a fixed share of its price; what is asked for is applied within that.</summary>
        private Cart NewCart(IEnumerable<Line> lines, Member user)
        {
            var cart = new Cart { Id = Carts.Count + 1, User = user, Lines = lines.ToList() };
            foreach (var line in cart.Lines)
            {
                line.MaxPoints = Math.Floor(line.Price * Data.MaxPointsShare);
                line.DiscountPoints = Math.Min(line.DiscountPoints, line.MaxPoints);
            }
            Carts.Add(cart.Id, cart);
            return cart;
        }

        private Purchase AddPurchase(string orderNum, Member user, Cart cart, bool complete)
        {
            var purchase = new Purchase { Id = Purchases.Count + 1, OrderNum = orderNum, User = user, Cart = cart, Completed = complete };
            if (user != null)
            {
                purchase.PointsDelta = Math.Floor(cart.TotalPrice * Data.AccrualShare);
                user.Confirmed -= cart.DiscountPoints;
                user.Spent += cart.DiscountPoints;
                if (complete)
                    user.Confirmed += purchase.PointsDelta;
                else
                    user.Unconfirmed += purchase.PointsDelta;
            }
            Purchases.Add(orderNum, purchase);
            return purchase;
        }

        private static JObject UserJson(Member m) => new JObject
        {
            ["status"] = "ok",
            ["id"] = m.Id,
            ["phone"] = m.Phone,
            ["first_name"] = m.FirstName,
            ["last_name"] = m.LastName,
            ["middle_name"] = m.MiddleName,
            ["points"] = new JObject { ["confirmed"] = m.Confirmed, ["unconfirmed"] = m.Unconfirmed, ["spent"] = m.Spent, ["total"] = m.Confirmed + m.Unconfirmed }
        };

        private static JObject CartJson(Cart cart) => new JObject
        {
            ["id"] = cart.Id,
            ["total_price"] = cart.TotalPrice.ToString("0.00", CultureInfo.InvariantCulture),
            ["total_discount_points_max"] = cart.Lines.Sum(l => l.MaxPoints),
            ["positions"] = new JArray(cart.Lines.Select((l, i) => new JObject
            {
                ["num"] = i + 1,
                ["sku"] = l.Sku,
                ["price"] = l.Price,
                ["quantity"] = l.Quantity,
                ["new_price"] = l.Price - l.DiscountPoints,
                ["discount_points"] = l.DiscountPoints,
                ["max_discount_points"] = l.MaxPoints
            }))
        };

        private static JObject PurchaseJson(Purchase purchase)
        {
            var json = new JObject
            {
                ["id"] = purchase.Id,
                ["order_num"] = purchase.OrderNum,
                ["points_delta"] = purchase.PointsDelta,
                ["is_completed"] = purchase.Completed,
                ["price"] = purchase.Cart.TotalPrice
            };
            if (purchase.User != null)
                json["user_id"] = purchase.User.Id;
            return new JObject { ["status"] = "ok", ["purchase"] = json, ["cart"] = new JObject { ["cart"] = CartJson(purchase.Cart) } };
        }
    }

    public sealed class Member
    {
        public int Id;
        public string Phone, FirstName, LastName, MiddleName;
        public decimal Confirmed, Unconfirmed, Spent;
    }

    public sealed class Line
    {
        public string Sku;
        public decimal Price, Quantity, DiscountPoints, MaxPoints;
    }

    public sealed class Cart
    {
        public int Id;
        public Member User;
        public List<Line> Lines;
        public decimal DiscountPoints => Lines.Sum(l => l.DiscountPoints);
        public decimal TotalPrice => Lines.Sum(l => l.Price - l.DiscountPoints);
    }

    public sealed class Purchase
    {
        public int Id;
        public string OrderNum;
        public Member User;
        public Cart Cart;
        public decimal PointsDelta;
        public bool Completed;
    }

    public sealed class CatalogEntry
    {
        public string Sku, Name, ParentSku;
        public decimal Price;
    }

    public sealed class Seed
    {
        public SeedDepartment Department { get; set; }
        public SeedShop Shop { get; set; }
        public decimal MaxPointsShare { get; set; }
        public decimal AccrualShare { get; set; }
        public int ProductsPerPage { get; set; }
        public List<SeedMember> Members { get; set; }
        public List<SeedGift> Gifts { get; set; }
        public List<SeedWebsiteOrder> WebsiteOrders { get; set; }
    }

    public sealed class SeedDepartment
    {
        public int Id { get; set; }
        public int Key { get; set; }
        public int Pin { get; set; }
        public bool PointsEnabled { get; set; }
    }

    public sealed class SeedShop
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public sealed class SeedMember
    {
        public string Phone { get; set; }
        public string FirstName { get; set; }
        public string MiddleName { get; set; }
        public string LastName { get; set; }
        public decimal Points { get; set; }
        public bool OnSite { get; set; }
    }

    public sealed class SeedGift
    {
        public string Sku { get; set; }
        public string Name { get; set; }
        public decimal Points { get; set; }
    }

    public sealed class SeedWebsiteOrder
    {
        public string IikoId { get; set; }
        public string Number { get; set; }
        public string Phone { get; set; }
        public decimal Sum { get; set; }
    }
}
