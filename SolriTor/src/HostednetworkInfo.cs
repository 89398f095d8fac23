/*
 * Holds descriptive state about a hosted network as plain get/set properties and a flag. No
 * property validates its input. Reset clears four of the strings so the object can be reused for
 * another network, but it leaves the others as they are.
 */
using NETCONLib;
using NetFwTypeLib;
using WlanAccess;

namespace SolriTor
    {
    public class HostednetworkInfo
        {
        /// <summary>
        /// This field starts with a fixed default address rather than an empty string. Reset does
        /// not touch it, so whatever value IpAddr holds survives a reset.
        /// </summary>
        private string ipAddr = "192.168.137.1";

        public string IpAddr
            {
            get
                {
                return ipAddr;
                }

            set
                {
                ipAddr = value;
                }
            }

        private string ssid = "";

        public string Ssid
            {
            get
                {
                return ssid;
                }

            set
                {
                ssid = value;
                }
            }

        private string mac = "";

        public string Mac
            {
            get
                {
                return mac;
                }

            set
                {
                mac = value;
                }
            }

        private string name = "";

        public string Name
            {
            get
                {
                return name;
                }

            set
                {
                name = value;
                }
            }

        private string pubNet = "";

        public string PubNet
            {
            get
                {
                return pubNet;
                }

            set
                {
                pubNet = value;
                }
            }

        /// <summary>
        /// This field has no initializer, so hot_spot_id reads null until it is assigned, unlike
        /// the string fields above, which start empty. Reset does not clear it either.
        /// </summary>
        private string hot_spot_guid;

        public string hot_spot_id
            {
            get
                {
                return hot_spot_guid;
                }

            set
                {
                hot_spot_guid = value;
                }
            }

        /// <summary>
        /// Like hot_spot_guid, this field is null until it is set and is kept across Reset.
        /// </summary>
        private string public_sharing_guid;

        public string public_sharing_id
            {
            get
                {
                return public_sharing_guid;
                }

            set
                {
                public_sharing_guid = value;
                }
            }

        public bool IsWifiDirectAp { get; set; }

        /// <summary>
        /// Only Ssid, PubNet, Name and Mac go back to empty strings. IpAddr, both id properties and
        /// IsWifiDirectAp keep their current values.
        /// </summary>
        public void Reset()
            {
            Ssid = "";
            PubNet = "";
            Name = "";
            Mac = "";
            }
        }
    }
