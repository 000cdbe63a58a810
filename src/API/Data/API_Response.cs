/*
 * Carries only a status string, with no other data.
 */
namespace LormeDor.Payment.SailPlay.API.Data
{
    public class API_Response
        {
        public string status { get; set; }
        }
}
