/*
 * Holds one user record, nesting a Category and a Points object; sex is nullable, while id is a
 * plain int that defaults to 0.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_User
        {
        public Category category { get; set; }
        public string status { get; set; }
        public string first_name { get; set; }
        public string last_name { get; set; }
        public string middle_name { get; set; }
        public string origin_user_id { get; set; }
        public int? sex { get; set; }
        public string phone { get; set; }
            public Points points { get; set; }
        /// <summary>
        /// Kept as a string, so no date parsing happens here.
        /// </summary>
        public string birth_date { get; set; }
        public string email { get; set; }
        public string auth_hash { get; set; }
        public int id { get; set; }


    }
    }
