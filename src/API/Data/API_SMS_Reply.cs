/*
 * Carries a status string and an sms_code string.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_SMS_Reply
        {
        public string status { get; set; }

        public string sms_code { get; set; }
        }
}
