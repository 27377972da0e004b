using System;
using System.Web.Services.Protocols;

namespace Zenvibex.ObraNia.ChargingStation.Common.Dal
{
    /// <summary>
    /// This attribute must be used on an XML Web Service method to enable tracing using the TraceExtension.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class TraceExtensionAttribute : SoapExtensionAttribute
    {
        /// <summary>
        /// Relative path, so it resolves against the process working directory when used.
        /// </summary>
        private string filename = "webservicecalls.txt";
        /// <summary>
        /// Used by the SOAP runtime to order this extension relative to other configured
        /// extensions.
        /// </summary>
        private int priority = 0;

        /// <summary>
        /// Tells the SOAP runtime which extension class to create for methods carrying this
        /// attribute.
        /// </summary>
        public override Type ExtensionType
        {
            get
            {
                // Return the type of SOAP extension we are using.
                return typeof(TraceExtension);
            }
        }

        public override int Priority
        {
            get
            {
                return priority;
            }
            set
            {
                priority = value;
            }
        }

        /// <summary>
        /// The filename we are currently using to record SOAP messages.
        /// </summary>
        public string Filename
        {
            get
            {
                return filename;
            }
            set
            {
                filename = value;
            }
        }
    }
}
