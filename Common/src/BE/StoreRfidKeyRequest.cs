/*
 * Holds an RFID key with its sector and key-A flag; Verify checks the sector range and the key
 * length.
 */
using System;
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class StoreRfidKeyRequest
    {
        public Byte[] Key;
        public Byte Sector = 0;

        public Boolean IsKeyA = true;

        public void StoreRfidRequest()
        {

        }

        public Boolean Verify()
        {
            // Byte is unsigned, so only a Sector above 15 fails here; for example, 16 returns
            // false.
            if (Sector < 0 || Sector > 15)
                return false;

            if (Key == null || Key.Length < 6)
                return false;


            return true;
            
        }


    }
}
