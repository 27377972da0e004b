/*
 * Groups one socket's cyclic and one-time DSM schedules and renders them as multi-line text.
 */
using System.Collections.Generic;
using System.Text;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class SocketDsmSchedule
    {

        public string ChSocCode { get; set; }

        public  List<DsmSchedule> Cyclic { get; set; }

        public List<DsmSchedule> OneTime { get; set; }

        /// <summary>
        /// Both lists start empty so that ToString and callers can iterate them without a null
        /// check.
        /// </summary>
        public SocketDsmSchedule()
        {
            this.Cyclic = new List<DsmSchedule>();
            this.OneTime = new List<DsmSchedule>();
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // ToString writes a header line, then one line per schedule, with one-time entries
            // before cyclic ones.
            sb.Append("SocketDsmSchedule(soc ").Append(this.ChSocCode).Append(") : ").AppendLine();
            foreach (DsmSchedule item in this.OneTime)
            {
                sb.AppendLine(item.ToString());
            }
            foreach (DsmSchedule item in this.Cyclic)
            {
                sb.AppendLine(item.ToString());
            }
            return sb.ToString();

        }
       
       
       
    }
}
