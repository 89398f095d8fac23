using System.Net.Sockets;

using Newtonsoft.Json.Linq;

using FenbeRia.CamelLib.Module;

namespace FenbeRia.CamelLib
{
    /// <summary>
    /// Holds no state or behaviour yet.
    /// </summary>
    public class SenderSession
    {
        public SenderSession()
        {
        }
    } // end of class SenderSession
} // end of namespace
