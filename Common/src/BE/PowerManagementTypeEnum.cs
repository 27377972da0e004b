/*
 * Power-management modes with values 1, 3, 4 and 5, so neither 0 nor 2 matches a member.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum PowerManagementTypeEnum
    {
        LimitedWithMaxPower = 1,
        ServiceProviderPlan = 3,
        SmartBuildingRegulation = 4,
        SmartCluster = 5
    }
}
