using Newtonsoft.Json.Linq;

namespace FenbeRia.ApiClient
{
    /// <summary>
    /// Reports program events and failures, with the log, to the PC server.
    /// </summary>
    public static class EventApi
    {
        private const string EVENT_URL = "/v3/events";

        /// <summary>
        /// Sends the failure report at once and waits for the answer.
        /// </summary>
        public static void AddfailedInfoSync(string log, string tag)
        {
            JObject json = NewEvent();
            json.Add("tag", tag);
            json.Add("log", log);
            ApiRequest req = new ApiRequest(ApiConfig.POST, ApiConfig.SCHEME, ApiConfig.PC_SERVER, EVENT_URL);
            req.SetBody(json);
            ApiResponse res = new ApiResponse();
            ApiBase.DoRequest(req, ref res);
        }

        /// <summary>
        /// Queues the event; RequestManager sends it.
        /// </summary>
        public static void AddEventAsync(int eventId, string desc)
        {
            JObject json = NewEvent();
            json.Add("eId", eventId);
            json.Add("desc", desc);
            ApiRequest req = new ApiRequest(ApiConfig.POST, ApiConfig.SCHEME, ApiConfig.PC_SERVER, EVENT_URL);
            req.SetBody(json);
            RequestManager.Instance.AddRequest(req);
        }

        private static JObject NewEvent()
        {
            JObject json = new JObject();
            json.Add("pId", ApiConfig.PRODUCT_ID);
            json.Add("imei", Utilities.GetImei());
            json.Add("now", Utilities.CurrentTimeMillis());
            return json;
        }
    }
}
