using System.Collections.Generic;
using System.Linq;

using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Operations
{

    internal class AuthenticationList
    {

        #region Variables
        public List<Authentication> Authentications = new List<Authentication>();
        static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        #endregion

        #region Constructor
        public AuthenticationList()
        {
        }
        #endregion

        #region Public
        /// <summary>
        /// Retrieves the first authentication that was successful. Based on Elapsed T
        /// </summary>
        public Authentication GetFirstSuccessful()
        {
            try
            {
                // Picks the successful entry whose TimeSinceStarted shows the most elapsed
                // milliseconds, the one started first; OrderByDescending is stable, so on a tie the
                // earlier list entry wins. Returns null when none succeeded.
                return Authentications.Where(a => a.Status == AuthenticationStatusEnum.Success).OrderByDescending(a => a.TimeSinceStarted.ElapsedMilliseconds).FirstOrDefault();
            }
            catch (System.Exception ex)
            {
                // Any exception is logged and turned into a null result, so callers cannot tell it
                // apart from "no success".
                _log.ErrorException("", ex);
                return null;
            }
        }

        /// <summary>
        /// Will retrieve the object that matches the authentication type provided.
        /// </summary>
        public Authentication GetByType(AuthenticationTypeEnum type)
        {
            try
            {
                // Only the first entry of that type in list order is returned; later duplicates
                // are never reached.
                return Authentications.Where(a => a.AuthenticationType == type).FirstOrDefault();
            }
            catch (System.Exception ex)
            {
                _log.ErrorException("", ex);
                return null;
            }
        }

        /// <summary>
        /// Clears the authentication list
        /// </summary>
        public void Clear()
        {
            Authentications.Clear();
        }


        public override string ToString()
        {
            // An empty list prints "none" rather than an empty string.
            if (Authentications.Count == 0)
                return "none";

            System.Text.StringBuilder authTmp = new System.Text.StringBuilder();
            for (int i = 0; i < Authentications.Count; i++)
            {
                // Each entry ends with the separator, so the result always has a trailing " --- ".
                authTmp.AppendFormat("{0}: {1} --- ", Authentications[i].AuthenticationType, Authentications[i].Status);
            }

            return authTmp.ToString();
        }
        #endregion
    }
}
