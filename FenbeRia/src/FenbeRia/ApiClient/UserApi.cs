using Newtonsoft.Json.Linq;

namespace FenbeRia.ApiClient
{
    /// <summary>
    /// Api for users
    /// </summary>
    public class UserApi
    {
        /// <summary>
        /// Url for edit users
        /// </summary>
        private const string USER_URL = "/v3/users";
        /// <summary>
        /// Set default value of the request
        /// </summary>
        /// <param name="json">The json object we want to set</param>
        /// <param name="type">Type of the code</param>
        /// <param name="code">Code string</param>
        private static void SetDefaultValue(ref JObject json, int type, string code)
        {
            json.Add("type", type);
            json.Add("code", code);
            json.Add("imei", Utilities.GetImei());
            json.Add("mac", Utilities.GetMacAddress());
        }

        /// <summary>
        /// Add a new user to back
        /// </summary>
        /// <param name="res">The result object we will set</param>
        /// <returns></returns>
        public static bool AddUserByImei(ref ApiResponse res)
        {
            JObject json = new JObject();
            SetDefaultValue(ref json, 6, Utilities.GetImei());
            ApiRequest req = new ApiRequest(ApiConfig.POST, ApiConfig.SCHEME, ApiConfig.USER_SERVER, USER_URL);
            req.SetBody(json);
            return ApiBase.DoRequest(req, ref res);
        }

        /// <summary>
        /// Tell server we have updated the version
        /// </summary>
        /// <param name="uid">User id</param>
        /// <returns></returns>
        public static bool UpdateUserVersion(string uid)
        {
            JObject json = new JObject();
            json.Add("vc", VersionUtil.VersionCode);
            json.Add("vn", VersionUtil.OsType + VersionUtil.VersionName);
            ApiRequest req = new ApiRequest(ApiConfig.PUT, ApiConfig.SCHEME, ApiConfig.USER_SERVER, USER_URL + "/" + uid);
            req.SetBody(json);
            ApiResponse res = new ApiResponse();
            return ApiBase.DoRequest(req, ref res);
        }
    }
}
