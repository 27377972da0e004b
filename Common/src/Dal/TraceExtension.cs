/*
 * Logs the raw SOAP XML of web-service messages by standing between the wire and the serializer.
 * ChainStream swaps the wire stream for an in-memory buffer, and ProcessMessage copies between the
 * two at the serialize and deserialize stages, appending the buffered text to a file under the
 * operations log folder. The file name comes from GetInitializer and becomes a full path in
 * Initialize, which the SOAP framework runs before ChainStream and ProcessMessage use the fields.
 */
using System;
using System.IO;
using System.Web.Services.Protocols;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// Writes the SOAP request and response of each web-service call that carries TraceExtensionAttribute to the
    /// attribute's file in the operations log folder.
    /// </summary>
    public class TraceExtension : SoapExtension
    {
        private Stream _wireStream;
        private Stream _newStream;
        private string _filename;

        public override object GetInitializer(LogicalMethodInfo methodInfo, SoapExtensionAttribute attribute)
        {
            return ((TraceExtensionAttribute)attribute).Filename;
        }

        /// <summary>
        /// Used when the extension is configured for a whole service rather than by attribute: a
        /// type named Foo logs to Foo.txt.
        /// </summary>
        public override object GetInitializer(Type serviceType)
        {
            return serviceType.Name + ".txt";
        }

        public override void Initialize(object initializer)
        {
            _filename = Path.Combine(Const.OperationsLogs, (string)initializer);
        }

        public override Stream ChainStream(Stream stream)
        {
            _wireStream = stream;
            _newStream = new MemoryStream();
            return _newStream;
        }

        public override void ProcessMessage(SoapMessage message)
        {
            switch (message.Stage)
            {
                case SoapMessageStage.AfterSerialize:
                    _newStream.Position = 0;
                    // The outgoing message is the response on the server side and the request on
                    // the client side.
                    WriteToFile(message is SoapServerMessage ? "response" : "request", message.Action);
                    // Rewound again because WriteToFile read the buffer to its end, and the copy
                    // to the wire must start at the first byte.
                    _newStream.Position = 0;
                    _newStream.CopyTo(_wireStream);
                    break;
                case SoapMessageStage.BeforeDeserialize:
                    // The incoming bytes are copied into the buffer first so they can be logged
                    // and still be read by the deserializer from the start.
                    _wireStream.CopyTo(_newStream);
                    _newStream.Position = 0;
                    WriteToFile(message is SoapServerMessage ? "request" : "response", message.Action);
                    _newStream.Position = 0;
                    break;
            }
        }

        private void WriteToFile(string kind, string action)
        {
            string xml = new StreamReader(_newStream).ReadToEnd();
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_filename));
                File.AppendAllText(_filename, string.Format("-----{0} {1} at {2:yyyy-MM-dd HH:mm:ss}{3}{4}{3}", kind, action, DateTime.Now, Environment.NewLine, xml));
            }
            catch (IOException)
            {
                // tracing must never break the call
            }
        }
    }
}
