/*
 * Holds three strings, client_msg, service_msg and alias, with no logic.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_Marketing_Actions_Applied
        {
        public string client_msg { get; set; }
        public string service_msg { get; set; }
        public string alias { get; set; }
        }
}
