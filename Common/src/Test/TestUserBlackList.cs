/*
 * Runs a fixed sequence of checks against the shared UserBlackList.Current, returning false at the
 * first unexpected result or on any exception other than the two expected ArgumentExceptions, and
 * true otherwise. Entries it adds are not cleaned up, so running it changes the shared list.
 */
using System;
using System.Collections.Generic;
using Zenvibex.ObraNia.ChargingStation.Common.BE;

namespace Zenvibex.ObraNia.ChargingStation.Common.Test
{
    public class TestUserBlackList
    {
        public static bool Test()
        {
            try
            {
                UserBlackList current = UserBlackList.Current;
                if (current.IsBlacklisted(IdentificationType.RFID, "not existing"))
                    return false;
                // Removing an entry that isn't there must not throw.
                current.Remove(IdentificationType.CarId, "kr neki");
                if (current.IsBlacklisted(IdentificationType.CarId, null))
                    return false;
                try
                {
                    // Null and empty identifiers must be rejected with ArgumentException; reaching
                    // the return means Add accepted one.
                    current.Add(IdentificationType.CarId, null);
                    return false;
                }
                catch (ArgumentException)
                {
                }
                try
                {
                    current.Add(IdentificationType.RFID, "");
                    return false;
                }
                catch (ArgumentException)
                {
                }
                current.Add(IdentificationType.RFID, "5678");
                current.Add(IdentificationType.CarId, "5-6-7-8");
                current.Add(IdentificationType.RFID, "1234");
                current.Add(IdentificationType.CarId, "1-2-3-4");
                // Repeated adds of one CarId must not throw.
                current.Add(IdentificationType.CarId, "1-2-3-4");
                current.Add(IdentificationType.CarId, "1-2-3-4");
                current.Add(IdentificationType.CarId, "1-2-3-4");
                // Lookups are per identification type: the same text under RFID must not match.
                if (current.IsBlacklisted(IdentificationType.RFID, "1-2-3-4"))
                    return false;
                if (!current.IsBlacklisted(IdentificationType.CarId, "1-2-3-4"))
                    return false;

                // One Remove must clear the CarId even though it was added four times.
                current.Remove(IdentificationType.CarId, "1-2-3-4");
                current.Remove(IdentificationType.RFID, "non existent");
                if (current.IsBlacklisted(IdentificationType.CarId, "1-2-3-4"))
                    return false;
                if (current.IsBlacklisted(IdentificationType.RFID, "1-2-3-4"))
                    return false;
                // Unrelated entries must survive the removals.
                if (!current.IsBlacklisted(IdentificationType.RFID, "5678"))
                    return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }
    }
}
