/*
 * Bundles the data a start-charging request carries: station and socket codes, the user's id,
 * identification, supplier and contract ids, the name and surname, a timestamp and a UI culture
 * name. Each is exposed as a plain settable property with no validation.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
	public class StartChargingRequest
	{
		private string _chStatCode;

		private string _chSocCode;

		private int _userId;

		private int _userIdentificationId;

		private int _userSupplierId;

		private int _userSupplierContractId;

		private string _name;

		private string _surname;

		/// <summary>
		/// The timestamp is kept as text, unlike the DateTime in RestartStationRequest, so any
		/// parsing or format rules are left to the code that reads it.
		/// </summary>
		private string _tStamp;

		/// <summary>
		/// This field alone lacks the underscore prefix; UiCulture reads and writes it the same way
		/// as the other properties.
		/// </summary>
		private string uiCulture;

		public string ChStatCode
		{
			get
			{

				return this._chStatCode;
			}
			set
			{

				this._chStatCode = value;
			}
		}

		public string ChSocCode
		{
			get
			{

				return this._chSocCode;
			}
			set
			{

				this._chSocCode = value;
			}
		}

		public int UserId
		{
			get
			{

				return this._userId;
			}
			set
			{

				this._userId = value;
			}
		}

		public int UserIdentificationId
		{
			get
			{

				return this._userIdentificationId;
			}
			set
			{

				this._userIdentificationId = value;
			}
		}
			
	public int UserSupplierId
		{
			get
			{

				return this._userSupplierId;
			}
			set
			{

				this._userSupplierId = value;
			}
		}

		public int UserSupplierContractId
		{
			get
			{

				return this._userSupplierContractId;
			}
			set
			{

				this._userSupplierContractId = value;
			}
		}


		public string Name
		{
			get
			{

				return this._name;
			}
			set
			{

				this._name = value;
			}
		}

		public string Surname
		{
			get
			{

				return this._surname;
			}
			set
			{

				this._surname = value;
			}
		}

		public string TStamp
		{
			get
			{

				return this._tStamp;
			}
			set
			{

				this._tStamp = value;
			}
		}

        public string UiCulture
        {
            get
            {
                return uiCulture;
            }
            set
            {
                this.uiCulture = value;
            }
        }
	}
}
