/*
 * Installation targets, serializable, with values 0–4, then 10 and 100; Operations is the 0
 * default.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    [Serializable]
    public enum InstallationTargetEnum
    {
        Operations = 0,
        IEC = 1,
        LightDriver = 2,
        Meter1 = 3,
        Meter2 = 4,
        IoController = 10,
        CfgUpdate = 100
    };
}
