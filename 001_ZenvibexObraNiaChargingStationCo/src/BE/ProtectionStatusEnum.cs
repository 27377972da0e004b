using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    /// <summary>
    /// Only 1 and 5 are defined, so zero or other values are not valid members.
    /// </summary>
    [Serializable]
    public enum ProtectionStatusEnum
    {
        Normal = 1,
        GeneralFailure = 5
    };
}
