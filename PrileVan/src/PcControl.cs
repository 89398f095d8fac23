using Newtonsoft.Json.Linq;
using FenbeRia;

namespace PrileVan
{
    /// <summary>
    /// FSP function 13001: the command is logged.
    /// </summary>
    public static class PcControl
    {
        public static void HandleControlCmd(JObject content)
        {
            Logger.Instance.Info("pc control command: " + content.ToString());
        }
    }
}
