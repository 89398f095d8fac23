namespace PrileVan
{
    /// <summary>
    /// Group mode stored in the ini (Info/DefaultConnectMode); a missing key reads as 0, smart.
    /// </summary>
    public enum HOTSPOT_MODE
    {
        MODE_SMART = 0,
        MODE_WIFI_SAP = 1,
        MODE_ETHERNET_AP = 2
    }
}
