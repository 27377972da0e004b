// Stand-in for the .NET Compact Framework WCF client helper library (Microsoft.Tools.ServiceModel, the
// CFClientBase helpers that NetCFSvcUtil adds to a generated client). Only the fault exception the station
// catches is here: the OCPP 1.6 SOAP client throws it when the central system answers with a SOAP Fault.
using System;

namespace Microsoft.Tools.ServiceModel
{
    public class CFFaultException : Exception
    {
        private string faultMessage;

        public CFFaultException(string message, string faultMessage)
            : base(message)
        {
            this.faultMessage = faultMessage;
        }

        /// <summary>
        /// The SOAP Fault element as the server sent it.
        /// </summary>
        public string FaultMessage
        {
            get { return this.faultMessage; }
        }
    }
}
