/*
 * Holds two independent flags, WasConfigUpdated and NeedsRestart, as plain settable booleans, with
 * no logic tying one to the other.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common
{
	public class ConfigUpdateRequest
	{
		private bool _wasConfigUpdated;

		private bool _needsRestart;

		public bool WasConfigUpdated
		{
			get
			{

				return this._wasConfigUpdated;
			}
			set
			{

				this._wasConfigUpdated = value;
			}
		}

		public bool NeedsRestart
		{
			get
			{

				return this._needsRestart;
			}
			set
			{

				this._needsRestart = value;
			}
		}
	}
}
