/*
 * Feedback states, serializable, with AllOn (0) as the value of an unset field.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    [Serializable]
    public enum FeedbackStateEnum
    {
        AllOn = 0,
        AllOff = 1,
        SomeOn = 2,
        Off = 3,
    };
}
