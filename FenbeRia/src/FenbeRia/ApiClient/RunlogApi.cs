/*
 * Sends a run-log report by filling a fresh JSON object with fixed action, network, user, version,
 * device and time fields, then posting it to the user server's run-log path through
 * ApiBase.DoRequest.
 */
using Newtonsoft.Json.Linq;
using System;

namespace FenbeRia.ApiClient
{
    public class RunlogApi
    {
        /// <summary>
        /// JObject.Add throws on a key already present, so this must run once, on an object with
        /// none of these keys.
        /// </summary>
        private static void SetDefaultValue(ref JObject json, int type, string code)
        {
            json.Add("action", "start");
            json.Add("netType", "wlan");
            json.Add("userId", ApiConfig.Instance.UserId);
            json.Add("version", VersionUtil.VersionName);
            json.Add("versionCode", VersionUtil.VersionCode);
            json.Add("imei", Utilities.GetImei());
            json.Add("channel", VersionUtil.Channel);
            json.Add("location", "");
            json.Add("memo", "");
            json.Add("productId", ApiConfig.PRODUCT_ID);
            // Both timestamps are local-time ticks read by separate calls, so they can differ
            // slightly.
            json.Add("rstime", DateTime.Now.Ticks);
            json.Add("time", DateTime.Now.Ticks);
        }

        public static bool RunlogReport(ref ApiResponse res)
        {
            JObject json = new JObject();
            SetDefaultValue(ref json, 6, Utilities.GetImei());
            ApiRequest apiRequest = new ApiRequest(ApiConfig.POST, ApiConfig.SCHEME, ApiConfig.USER_SERVER, RUNLOG_URL);
            apiRequest.SetBody(json);
            // The response goes back through res; the returned bool is DoRequest's own result.
            return ApiBase.DoRequest(apiRequest, ref res);
        }

        private const string RUNLOG_URL = "/user/runLog/json";
    }
}
