/*
 * Describes a service by name and executable and flags whether it is the main one; each property
 * stores and returns its backing field without validation.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class ServiceInfo
    {

        string _ServiceName;
        string _Executable;
        bool _IsMainService;

        public ServiceInfo() { }
        public string ServiceName
        {
            get { return _ServiceName; }
            set { _ServiceName = value; }
        }

        public string Executable
        {
            get { return _Executable; }
            set { _Executable = value; }
        }

        public bool IsMainService
        {
            get { return _IsMainService; }
            set { _IsMainService = value; }
        }

    }
}
