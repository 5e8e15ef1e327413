/*
 * Looks up the public WAN address of each gateway on every local network interface by asking the
 * gateway over UPnP. For each gateway, GetExternalIP drives a fixed chain: QueryUpnpDevice sends
 * an SSDP M-SEARCH to the gateway's port 1900, and GetServicesFromDevice reads the Location header
 * from the reply and downloads the device description XML. GetControlUrl then finds the
 * WANIPConnection:1 control URL, and SOAPRequest posts a GetExternalIPAddress call to it. Failures
 * are rethrown with context and wrapped inner exceptions, and Main prints them.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.IO;
using System.Xml;

namespace WanIP
{
    class Program
    {
        static void Main(string[] args)
        {
            var ifaces = NetworkInterface.GetAllNetworkInterfaces();
            foreach (var net in ifaces)
            {
                try {
                    // The try wraps the whole gateway loop of one interface, so a failure skips
                    // that interface's remaining gateways while later interfaces are still tried.
                    var iface = net.GetIPProperties();
                    foreach (var gw in iface.GatewayAddresses)
                    {
                        // Write without a newline leaves the line open, so the result or, on
                        // failure, the blank WriteLine in the catch completes it.
                        Console.Write("Gateway " + gw.Address + " has WAN IP: ");
                        var wanIp = UPnP.GetExternalIP(gw.Address);
                        Console.WriteLine(wanIp);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine();
                    Console.WriteLine(ex.Message);
                    if (ex.InnerException != null)
                    {
                        Console.WriteLine("InnerException: " + ex.InnerException.Message);
                    }
                    Console.WriteLine("StackTrace: " + ex.StackTrace);
                }
            }
        }

    }

    public static class UPnP
    {
        /// <summary>
        /// Queries a UPnP device for a list of services
        /// </summary>
        /// <param name="deviceIP">IP Address of the device</param>
        /// <returns>Response from the device</returns>
        static string QueryUpnpDevice(IPAddress deviceIP)
        {
            try
            {
                // Port 1900 is the SSDP port, and the search is sent unicast to the given device
                // rather than to a multicast group.
                int port = 1900;
                var endPoint = new IPEndPoint(deviceIP, port);
                //build request string for service info
                string req = "M-SEARCH * HTTP/1.1\r\n" +
                "HOST:" + deviceIP + ":" + port + "\r\n" +
                "ST:upnp:rootdevice\r\n" +
                "MAN:\"ssdp:discover\"\r\n" +
                "MX:3\r\n";
                var socket = new Socket(deviceIP.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
                // With a 1500 ms receive timeout, ReceiveFrom throws a SocketException instead of
                // blocking forever when the device stays silent; the catch below wraps it.
                socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 1500);
                byte[] data = System.Text.Encoding.ASCII.GetBytes(req);
                socket.SendTo(data, data.Length, SocketFlags.None, endPoint);
                //read response
                EndPoint receivedFrom = new IPEndPoint(deviceIP.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
                var buffer = new byte[1024];
                int receivedLength = socket.ReceiveFrom(buffer, ref receivedFrom);

                string response = System.Text.Encoding.ASCII.GetString(buffer, 0, receivedLength);
                if (response.Length > 0)
                {
                    return response;
                }
                else
                {
                    // This exception is raised inside the try, so the catch below wraps it again
                    // as the inner exception of the "Failed to query" error.
                    throw new Exception("Empty query response from device at IP " + deviceIP);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Failed to query device at IP " + deviceIP, ex);
            }
        }

        static XmlDocument GetServicesFromDevice(IPAddress deviceIP, out Uri baseUri)
        {
            string respString = QueryUpnpDevice(deviceIP);
            string location = "";
            //match the Location parameter in upnp response
            using (StringReader reader = new StringReader(respString))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    // Header names are matched case-insensitively, and only the first Location
                    // line is used.
                    if (line.StartsWith("Location:", StringComparison.InvariantCultureIgnoreCase))
                    {
                        location = line.Substring("Location:".Length).Trim();
                        break;
                    }
                }
            }
            
            //Ensure the Location value was retrieved
            if (location.Length == 0)
            {
                throw new Exception("Could not parse out a Location url from the query response: " + respString);
            }
            //Form url from the location
            baseUri = new Uri(new Uri(location).GetLeftPart(UriPartial.Authority));

            using (var webClient = new WebClient())
            {
                //retrieve the service XML
                string serviceXml;
                try
                {
                    serviceXml = webClient.DownloadString(location);
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to retrieve services from device at Location: " + location, ex);

                }
                try
                {
                    var xml = new XmlDocument();
                    // A null resolver stops LoadXml from fetching external DTDs or entities named
                    // in the device's XML.
                    xml.XmlResolver = null;
                    xml.LoadXml(serviceXml);
                    return xml;
                }
                catch (Exception ex)
                {
                    throw new Exception("Failed to parse services info as XML", ex);
                }
            }
        }

        static Uri GetControlUrl(XmlDocument servicesXml, string serviceType, Uri baseUri)
        {
            var xmlNsMgr = new XmlNamespaceManager(servicesXml.NameTable);
            xmlNsMgr.AddNamespace("upnp", "urn:schemas-upnp-org:device-1-0");
            XmlElement root = servicesXml.DocumentElement;
            string cUrl = null;

            // The descendant search also finds services of embedded devices, and the first one
            // whose serviceType matches exactly, case-sensitive, and which has a controlURL wins.
            foreach (XmlNode node in root.SelectNodes("//upnp:service", xmlNsMgr))
            {
                var sTypeNode = node.SelectSingleNode("upnp:serviceType", xmlNsMgr);
                if (sTypeNode != null && serviceType.Equals(sTypeNode.InnerText))
                {
                    var controlUrl = node.SelectSingleNode("upnp:controlURL", xmlNsMgr);
                    if (controlUrl != null)
                    {
                        cUrl = controlUrl.InnerText;
                        break;
                    }
                }
            }

            if (string.IsNullOrEmpty(cUrl))
            {
                throw new Exception("Failed to parse out the <controlURL> element");
            }

            return new Uri(baseUri, cUrl);
        }

        public static IPAddress GetExternalIP(IPAddress gatewayIP)
        {
            Uri baseUri;
            var servicesXml = GetServicesFromDevice(gatewayIP, out baseUri);

            var controlUrl = GetControlUrl(servicesXml, "urn:schemas-upnp-org:service:WANIPConnection:1", baseUri);

            var resultXml = SOAPRequest(controlUrl, "<u:GetExternalIPAddress xmlns:u=\"urn:schemas-upnp-org:service:WANIPConnection:1\"></u:GetExternalIPAddress>", "GetExternalIPAddress");

            var nsManager = new XmlNamespaceManager(resultXml.NameTable);
            nsManager.AddNamespace("upnp", "urn:schemas-upnp-org:device-1-0");

            // The unprefixed XPath matches a NewExternalIPAddress element in no namespace at any
            // depth, so the registered "upnp" prefix is not used by this query.
            var addressNode = resultXml.SelectSingleNode("//NewExternalIPAddress/text()", nsManager);

            var address = addressNode.Value;

            // Parse throws a FormatException if the returned text is not a valid address.
            return IPAddress.Parse(address);
        }

        static XmlDocument SOAPRequest(Uri uri, string soap, string function)
        {
            // The caller's action element is wrapped in a standard SOAP 1.1 envelope and body.
            string req = "<?xml version=\"1.0\"?>" +
            "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
            "<s:Body>" +
            soap +
            "</s:Body>" +
            "</s:Envelope>";
            WebRequest r = HttpWebRequest.Create(uri);
            r.Method = "POST";
            byte[] b = System.Text.Encoding.UTF8.GetBytes(req);            
            // The SOAPACTION value names the service type and the action joined by "#", quoted,
            // and must agree with the element passed in soap.
            r.Headers.Add("SOAPACTION", "\"urn:schemas-upnp-org:service:WANIPConnection:1#" + function + "\"");
            r.ContentType = "text/xml; charset=\"utf-8\"";
            // ContentLength is set before the request stream is opened because the body length
            // must be known before any bytes are written.
            r.ContentLength = b.Length;
            r.GetRequestStream().Write(b, 0, b.Length);

            XmlDocument resp = new XmlDocument();
            resp.XmlResolver = null;
            // GetResponse throws a WebException on an HTTP error status, for example a SOAP fault,
            // so no fault body is parsed here.
            WebResponse wres = r.GetResponse();
            Stream ress = wres.GetResponseStream();

            resp.Load(ress);
            return resp;
        }
    }
}
