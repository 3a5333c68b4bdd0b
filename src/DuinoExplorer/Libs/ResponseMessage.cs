/*
 * Plain data holder for a discovery reply: a path prefix, a description, an IP address and a port,
 * each exposed as a get/set property over a private field.
 */
namespace MonoMobile.Dialogs.Remote.Discovery
{
    public class ResponseMessage
    {
        private string pathPrefix;
        private string description;
        private string ipAdress;
        private int ipPort;
        
        public string PathPrefix {
            get { return pathPrefix; }
            set { pathPrefix = value; }
        }
        
        public string Description {
            get { return description; }
            set { description = value; }
        }
        
        public string IPAddress {
            get { return ipAdress; }
            set { ipAdress = value; }
        }
        
        public int IPPort {
            get { return ipPort; }
            set { ipPort = value; }
        }
    }
}
