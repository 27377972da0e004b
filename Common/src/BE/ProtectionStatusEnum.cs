using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Unknown (0) is the value a charging spot starts with; 1 and 5 are the reported states.
    /// </summary>
    [Serializable]
    public enum ProtectionStatusEnum
    {
        Unknown = 0,
        Normal = 1,
        GeneralFailure = 5
    };
}
