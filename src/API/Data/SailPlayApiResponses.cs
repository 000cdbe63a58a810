/*
 * Plain data classes that Newtonsoft.Json fills from JSON replies; none has behaviour of its own.
 * The list classes pair a status string with an array of gift, category or product records.
 * Classes marked with the snake-case naming strategy map names such as NumPages to keys like
 * num_pages. Unmarked classes match keys to property names without regard to case, so underscored
 * keys do not bind to them.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using System.Reactive.Linq;

namespace LormeDor.Payment.SailPlay.API.Data
{
    public class ApiGiftList
    {
        public string Status { get; set; }
        public ApiGift[] Gifts { get; set; }
    }
    public class ApiGift
    {
        public string Sku { get; set; }
        /// <summary>
        /// With no naming strategy, this binds only a key spelled UpdateDate in some casing; if the
        /// key is missing, the value stays DateTime.MinValue.
        /// </summary>
        public DateTime UpdateDate { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Typed as object so any JSON value fits: objects and arrays arrive as JObject or JArray,
        /// scalars as plain CLR values, and null stays null.
        /// </summary>
        public object Pic { get; set; }
        public object PicFull { get; set; }
        /// <summary>
        /// Nullable, so a missing or null points value gives null rather than zero.
        /// </summary>
        public decimal? Points { get; set; }
        public object Id { get; set; }
        public string Description { get; set; }
    }
    public class ApiCategoryList
    {
        public string Status { get; set; }
        public ApiCategory[] Categories { get; set; }
    }
    public class ApiCategory
    {
        public string Sku { get; set; }
        public DateTime CreateDate { get; set; }
        public string Name { get; set; }
        public object Pic { get; set; }
        public object ParentSku { get; set; }
        public object PointsRate { get; set; }
    }
    /// <summary>
    /// This attribute shapes only this class's own properties; the nested products rely on the
    /// attribute on ApiProduct.
    /// </summary>
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ApiProductList
    {
        public string Status { get; set; }
        public int NumPages { get; set; }
        public int TotalProductsCount { get; set; }
        public int ItemsPerPage { get; set; }
        public int ProductsCount { get; set; }
        public ApiProduct[] Products { get; set; }
    }
    public class PjUser
    {
        public string Id { get; set; }
    }
    public class ProductToImport
    {
        /// <summary>
        /// Needs a GUID-formatted string in the JSON; any other text makes deserialization throw.
        /// </summary>
        public Guid Sku { get; set; }
        public decimal Quantity { get; set; }
        public decimal FullSum { get; set; }
    }
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ApiProduct
    {
        public string Sku { get; set; }
        public string CategorySku { get; set; }
        public DateTime CreateDate { get; set; }
        public string Name { get; set; }
        public object[] Attributes { get; set; }
        public decimal? Price { get; set; }
        public object Pic { get; set; }
        public object PointsRate { get; set; }
        public string CategoryName { get; set; }
    }
    [JsonObject(NamingStrategyType = typeof(SnakeCaseNamingStrategy))]
    public class ApiUser
    {
        public Category Category { get; set; }
        public string Status { get; set; }
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string OriginUserId { get; set; }
        public int? Sex { get; set; }
        public string Phone { get; set; }
        public Points Points { get; set; }
        public string BirthDate { get; set; }
        public string Email { get; set; }
        public string AuthHash { get; set; }
        public int Id { get; set; }
    }
    public class ApiSmsReply
    {
        public string Status { get; set; }
        /// <summary>
        /// The underscore in the name lets this bind the key sms_code even though the class has no
        /// snake-case strategy.
        /// </summary>
        public string Sms_code { get; set; }
    }
    public class ApiResponse
    {
        public string Status { get; set; }
    }
    public class ApiMarketingActionsApplied
    {
        public string ClientMsg { get; set; }
        public string ServiceMsg { get; set; }
        public string Alias { get; set; }
    }

}
