/*
 * Result codes of a user authentication response, marked serializable. Each non-negative member
 * carries its own number as the name suffix, OK_0 included, though they are not declared in
 * numeric order. The negative members, -9996 to -9999, sit apart from those codes.
 */
using System;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    [Serializable]
    public enum UserAuthOnResponseErrorEnum
    {
        OK_0 = 0,
        LoginFailedUnknownUser_1 = 1,
        LoginFailedDisabledUser_2 = 2,
        LoginFailedContractEnded_3 = 3,
        LoginFailedContractEnded_4 = 4,
        LoginFailedContractEnded_7 = 7,
        LoginFailedDisabledId_5 = 5,
        LoginFailedIdHasNoContract_6 = 6,
        LoginFailedTryAgain_8 = 8,
        OK_StationIsOffline = -9999,
        AuthResponseIsNull = -9998,
        ErrorIsNull = -9997,
        UnknownErrorCode = -9996
    }
}
