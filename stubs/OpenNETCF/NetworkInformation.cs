// Stand-in for the Ping, PingReply and IPStatus types of OpenNETCF.Net.NetworkInformation
// (OpenNETCF Smart Device Framework for Windows CE, not available here). It hands each ping on to
// System.Net.NetworkInformation.Ping, which has the same API.
namespace OpenNETCF.Net.NetworkInformation
{
    public class Ping
    {
        /// <summary>
        /// Sends one ICMP echo request and waits up to timeout milliseconds for the reply.
        /// </summary>
        public PingReply Send(string hostNameOrAddress, int timeout)
        {
            using (System.Net.NetworkInformation.Ping ping = new System.Net.NetworkInformation.Ping())
            {
                System.Net.NetworkInformation.PingReply reply = ping.Send(hostNameOrAddress, timeout);
                return new PingReply((IPStatus)(int)reply.Status);
            }
        }
    }

    public class PingReply
    {
        internal PingReply(IPStatus status)
        {
            Status = status;
        }

        public IPStatus Status { get; private set; }
    }

    /// <summary>
    /// Same numbers as System.Net.NetworkInformation.IPStatus; only the member the callers test is
    /// named.
    /// </summary>
    public enum IPStatus
    {
        Success = 0
    }
}
