namespace ChargingStation.Tests
{
    /// <summary>SOAP calls to the web service that the running station listens with on port 8001, as a central system makes them.</summary>
    internal static class Soap
    {
        public const int Port = 8001;

        /// <summary>Calls a method of the station's own web service (SOAP 1.1); parameters are the method element's children.</summary>
        public static string Zenvibex(string method, string parameters)
        {
            string envelope = "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body>"
                + "<" + method + " xmlns=\"http://Zenvibex.ObraNia.ChargingStation.WS\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>";
            return OperationsTests.Send(Port, "POST / HTTP/1.1\r\nContent-Type: text/xml; charset=utf-8\r\n"
                + "SOAPAction: \"http://Zenvibex.ObraNia.ChargingStation.WS/" + method + "\"\r\n", envelope);
        }

        /// <summary>
        /// Calls an OCPP 1.6 method (SOAP 1.2, chargeBoxIdentity and the WS-Addressing Action in the header); request is
        /// the whole body element, e.g. &lt;resetRequest xmlns="urn://Ocpp/Cp/2015/10/"&gt;...&lt;/resetRequest&gt;.
        /// </summary>
        public static string Ocpp(string action, string chargeBoxIdentity, string request)
        {
            string envelope = "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\"><s:Header>"
                + "<chargeBoxIdentity xmlns=\"urn://Ocpp/Cp/2015/10/\">" + chargeBoxIdentity + "</chargeBoxIdentity><a:Action>/" + action + "</a:Action>"
                + "</s:Header><s:Body>" + request + "</s:Body></s:Envelope>";
            return OperationsTests.Send(Port, "POST / HTTP/1.1\r\nContent-Type: application/soap+xml; charset=utf-8\r\n", envelope);
        }
    }
}
