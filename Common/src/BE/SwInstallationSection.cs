/*
 * Holds a software installation's state: an optional local start time, an installer restart count
 * starting at 0, a status, and a details list that the constructor creates empty.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class SwInstallationSection
    {
        public DateTime? StartedLocalTime;

        public int InstallerRestarts = 0;

        public SwInstallationStatusEnum Status;

        public List<InstallationDetails> Details;

        public SwInstallationSection()
        {
            Details = new List<InstallationDetails>();
        }
    }
}
