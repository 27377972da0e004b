/*
 * Schedule kinds. DsmSchedule gives only Cyclic schedules no end and wraps slot numbers for every
 * type except OneTime.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum DsmScheduleTypeEnum
    {
        Unknown = 0,
        Cyclic = 1,
        OneTime = 2,
    }
}
