/*
 * Supplies localized LCD texts and display settings, one object per culture, and creates or checks
 * the XML files they are read from. GetLanguage and GetDefaultLanguage look a culture up in a
 * static cache keyed by culture name and socket layout. On a miss, GetLanguageRes deserializes the
 * matching file and adds it to the cache. GetDefaultLanguage also applies the configured welcome
 * text, and GetLanguage falls back to the default language when a file can't be loaded.
 * Create_sl_SI and Create_en_GB build texts in code and write them with WriteToFile, while
 * CheckLanguageFile uses the Slovenian texts as its list of required properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Xml.Serialization;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.WinCE.Lcd;

namespace Zenvibex.ObraNia.ChargingStation.Common.Resources
{
    /// <summary>
    /// Instances are plain property bags that XmlSerializer reads and writes through their public
    /// properties; the static members form the loading and caching layer around them.
    /// </summary>
    public class LanguageRes
    {
        #region fields =============================================================================

        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        /// <summary>
        /// Cache of loaded languages, shared by all callers for the life of the process. Entries
        /// are only added, never removed, and a failed load adds nothing, so the next request tries
        /// the file again.
        /// </summary>
        private static List<LanguageRes> _languageResources = new List<LanguageRes>();
        /// <summary>
        /// Read once when the type is initialized, so later changes to the settings are not seen by
        /// the lookups in this class.
        /// </summary>
        public static string DefaultCulture =
            ChStatSettings.Current.DefaultCulture;

        /// <summary>
        /// True only when exactly one charging spot is configured, e.g. two spots give false. It
        /// selects the .SS file variant and is part of the cache key.
        /// </summary>
        public static bool UseSingleSocketConfiguration =
            ChStatSettings.Current.ChargingSpots.Length == 1;

        #endregion

        #region constructors =======================================================================
        /// <summary>
        /// XmlSerializer needs this public parameterless constructor to create instances during
        /// deserialization; it leaves every property at its default.
        /// </summary>
        public LanguageRes()
        {

        }

        /// <summary>
        /// Used by the built-in language builders; because IsSingleSocketVersion is false,
        /// WriteToFile produces the multi-socket file name for these objects.
        /// </summary>
        private LanguageRes(string cultureName)
        {
            CultureName = cultureName;
            IsSingleSocketVersion = false;
        }

        #endregion
        #region properties =========================================================================
        /// <summary>
        /// Overwritten with the requested culture after a file is deserialized, so the cache key
        /// never depends on what the file itself contains.
        /// </summary>
        public string CultureName { get; set; }

        /// <summary>
        /// Forms the cache key together with CultureName; GetLanguageRes sets it from
        /// UseSingleSocketConfiguration, so entries for the other socket layout are never matched.
        /// </summary>
        public bool IsSingleSocketVersion { get; set; }

        #region Date/time formats and other local settings
        /// <summary>
        /// https://msdn.microsoft.com/en-us/library/8kb3ddd4(v=vs.110).aspx#sectionSection15
        /// 
        /// examples: 
        /// "h:mm tt" ("7:45 PM")
        /// "hh:mm tt" ("07:45 PM")
        /// 
        /// hh - two-digit hour
        /// tt - AM or PM
        /// </summary>
        public string ShortTimeFormat { get; set; }

        /// <summary>
        /// Decimal separator is either ',' or '.'
        /// </summary>
        public string DecimalSeparator { get; set; }
        #endregion

        #region LCD Custom Chars ================================================================= 
        /// <summary>
        /// Only sl_SI fills this; Create_en_GB leaves it null, so the English file carries no
        /// character maps.
        /// </summary>
        public CharMap[] CharacterMaps { get; set; }
        #endregion

        #region Messages on main screen (First line) ===============================================
        /// <summary>
        /// In both built-in languages each property uses the same {n} placeholders, e.g.
        /// FullLcd_SocketReservedUseAnother takes the socket in {0} and the alternatives in {1}.
        /// </summary>
        public string FullLcd_AllSocketsTaken { get; set; }
        public string FullLcd_AuthenticationCancelled { get; set; }
        public string FullLcd_CantAuthenticate { get; set; }
        public string FullLcd_ChargedAmount { get; set; }
        public string FullLcd_ChargingEndedUnplugTheCable { get; set; }
        public string FullLcd_ChargingNotPossiblePowerLimit { get; set; }
        public string FullLcd_ChargingStarted { get; set; }
        public string FullLcd_ChargingStopping { get; set; }
        public string FullLcd_CheckingSocketStatePleaseWait { get; set; }
        public string FullLcd_LoginFailedContractEnded { get; set; }
        public string FullLcd_LoginFailedDisabledId { get; set; }
        public string FullLcd_LoginFailedDisabledUser { get; set; }
        public string FullLcd_LoginFailedIdHasNoContract { get; set; }
        public string FullLcd_LoginFailedTryAgain { get; set; }
        public string FullLcd_LoginFailedUnknownError { get; set; }
        public string FullLcd_LoginFailedUnknownUser { get; set; }
        public string FullLcd_LoginToEnableSocketX { get; set; }
        public string FullLcd_NoChargingWithoutReservation { get; set; }
        public string FullLcd_PleaseWait { get; set; }
        public string FullLcd_PlugCableInReservedSocket { get; set; }
        public string FullLcd_PlugCableInSocketX { get; set; }
        public string FullLcd_PlugInCable { get; set; }
        public string FullLcd_PlugInCableInFreeSocket { get; set; }
        public string FullLcd_PlugInCableOrLogin { get; set; }
        public string FullLcd_ReservedSocketTaken { get; set; }
        public string FullLcd_ReservedSocketTakenUseAnother { get; set; }
        public string FullLcd_SocketErrorTryAgain { get; set; }
        public string FullLcd_SocketNotWorking { get; set; }
        public string FullLcd_SocketReservedAvailable { get; set; }
        public string FullLcd_SocketReservedBlocked { get; set; }
        public string FullLcd_SocketReservedUseAnother { get; set; }
        public string FullLcd_StationNotWorking { get; set; }
        public string FullLcd_WaitForAuthentication { get; set; }
        public string FullLcd_WaitingForCarReady { get; set; }
        /// <summary>
        /// For the default culture, GetDefaultLanguage may overwrite this and
        /// FullLcd_WelcomeScreenFreeCharge with the configured welcome text, which it expects to be
        /// 80 characters long.
        /// </summary>
        public string FullLcd_WelcomeScreen { get; set; }
        public string FullLcd_WelcomeScreenFreeCharge { get; set; }
        #endregion

        #region Messages on chaging station screen (Second line, over socket status) ===============
        /// <summary>
        /// Texts for the per-socket area; HalfLcd_ChargingStatus, for instance, takes the socket in
        /// {0} and the energy in {1} in both built-in languages.
        /// </summary>
        public string HalfLcd_ChargingEnded { get; set; }
        public string HalfLcd_ChargingEndedUnplugTheCable { get; set; }
        public string HalfLcd_ChargingPaused { get; set; }
        public string HalfLcd_ChargingStatus { get; set; }
        public string HalfLcd_SocketAvailable { get; set; }
        public string HalfLcd_SocketNotWorking { get; set; }
        public string HalfLcd_SocketReservedAvailable { get; set; }
        public string HalfLcd_SocketReservedBlocked { get; set; }
        public string HalfLcd_WaitingForCarReady { get; set; }
        /// <summary>
        /// Neither built-in language sets this, so it stays null in the files they write, and
        /// CheckLanguageFile never requires it.
        /// </summary>
        public string HalfLcd_SocketSelfTest { get; set; }
        #endregion
        #endregion

        #region methods ============================================================================

        /// <summary>
        /// Returns the cached or freshly loaded language for a culture and falls back to the
        /// default language otherwise. The result can still be null when the default file can't be
        /// loaded either.
        /// </summary>
        public static LanguageRes GetLanguage(string cultureName)
        {
            // GetLanguage(null) and GetLanguage("") therefore give the same result as
            // GetDefaultLanguage().
            if (string.IsNullOrEmpty(cultureName))
                cultureName = DefaultCulture;

            // A hit needs both the culture and the socket layout to match, so the same culture
            // cached for the other layout does not count.
            LanguageRes language = _languageResources.Where(
                    l => cultureName == l.CultureName &&
                        UseSingleSocketConfiguration == l.IsSingleSocketVersion)
                        .FirstOrDefault();

            if (language != null)
                return language;
            else
            {
                // The default culture is loaded through GetDefaultLanguage, so that it gets the
                // configured welcome text whichever of the two loads it first.
                language = cultureName == DefaultCulture ? null : GetLanguageRes(cultureName);
                // Reached when the culture is the default or its file could not be loaded; e.g. a
                // culture with no XML file gets its error logged and the default language returned
                // instead.
                if (language == null)
                    language = GetDefaultLanguage();
                else
                {
                    // Custom LCD characters are defined only when a culture is loaded from file
                    // the first time. Later cache hits and the default language (whose characters
                    // the LCD defines when it is created) do not call this.
                    LcdHelper.DefineLocalCharacters(language);
                }

                return language;
            }
        }

        /// <summary>
        /// Returns the default culture's language from the cache, or loads it and applies the
        /// configured welcome text once. Returns null if the default file can't be loaded; since
        /// nothing is cached then, every later call retries the load and sends another event.
        /// </summary>
        public static LanguageRes GetDefaultLanguage()
        {
            LanguageRes language = _languageResources.Where(l =>
                DefaultCulture == l.CultureName &&
                UseSingleSocketConfiguration == l.IsSingleSocketVersion)
                .FirstOrDefault();

            if (language != null)
                return language;
            else
            {
                language = GetLanguageRes(DefaultCulture);
                if (language == null)
                {
                    // Reported as a start-up error, but the method still returns null, so callers
                    // have to handle a missing language.
                    MonitoringHelper.SendEvent(EventType.ErrorWhileStartingStation, "",
                                                    "Couldn't find default language files");
                }
                else
                {
                    // The welcome text is written into the cached instance, so it persists for
                    // every later cache hit; a null or empty setting keeps the texts from the
                    // file.
                    string welcomeText = ChStatSettings.Current.WelcomeScreen;
                    if (!string.IsNullOrEmpty(welcomeText))
                    {
                        int welcomeLength = 80;
                        // Worked example: a 50-character setting gets 30 leading spaces to reach
                        // 80, while a 90-character setting passes through PadLeft unchanged,
                        // because PadLeft never shortens a string.
                        if (welcomeText.Length != welcomeLength)
                        {
                            Utils.Debug(_log, "Warning: WelcomeScreen from config file doesn't have appropriate length (should be " + welcomeLength + " characters).");
                            language.FullLcd_WelcomeScreen = welcomeText.PadLeft(welcomeLength);
                            // Both welcome variants get the same configured text, so the
                            // free-charge screen shows the same text as the normal one.
                            language.FullLcd_WelcomeScreenFreeCharge = language.FullLcd_WelcomeScreen;
                        }
                        else
                        {
                            language.FullLcd_WelcomeScreen = welcomeText;
                            language.FullLcd_WelcomeScreenFreeCharge = welcomeText;
                        }
                    }
                }
                return language;
            }
        }

        /// <summary>
        /// Loads the given culture and reports whether every text the Slovenian reference defines
        /// is present, along with the decimal separator and time format. Problems are logged per
        /// property, and the method returns false rather than throwing.
        /// </summary>
        public static bool CheckLanguageFile(string culture)
        {
            bool result = true;

            try
            {
                // GetLanguage falls back to the default language, so for a culture without a file
                // the checks below run on the default texts. A null result makes the next line
                // throw; that exception is caught and counted as a failure.
                LanguageRes currentLanguage = LanguageRes.GetLanguage(culture);

                // Used only for the log line below; the path follows the socket layout of the
                // loaded language.
                string path = GetResourcesPath(culture, currentLanguage.IsSingleSocketVersion);

                Utils.Debug(_log, "CheckLanguageFile " + path);

                // The in-code Slovenian texts serve as the list of required properties; building
                // them here reads and writes no file.
                LanguageRes slText = sl_SI();

                System.Reflection.PropertyInfo[] infos = slText.GetType().GetProperties();

                // Reflection picks every public property whose name starts with FullLcd or
                // HalfLcd, so a new text property is checked automatically once sl_SI sets it.
                foreach (PropertyInfo info in infos
                    .Where(p => (p.Name.StartsWith("FullLcd") || p.Name.StartsWith("HalfLcd"))))
                {
                    object origText = info.GetGetMethod().Invoke(slText, null);

                    // A property the reference leaves null, such as HalfLcd_SocketSelfTest, is not
                    // required.
                    if (origText == null)
                        continue;

                    string text = origText.ToString();

                    object currentText = info.GetGetMethod().Invoke(currentLanguage, null);

                    // Only null counts as missing; an empty string in the file passes this check.
                    if (currentText == null)
                    {
                        result = false;

                        // Example: "Vtičnica {0} ne deluje" becomes "Vtičnica {{0}} ne deluje"
                        // before it is logged.
                        text = text.Replace("{", "{{").Replace("}", "}}");

                        Utils.Debug(_log, "NO TEXT for " + info.Name + " (original text: " + text + ") !");
                    }
                }

                // Checked with IsNullOrEmpty, unlike the texts above, so an empty separator also
                // fails.
                if (string.IsNullOrEmpty(currentLanguage.DecimalSeparator))
                {
                    result = false;
                    Utils.Debug(_log, "DecimalSeparator is not filled in !");
                }

                if (string.IsNullOrEmpty(currentLanguage.ShortTimeFormat))
                {
                    result = false;
                    Utils.Debug(_log, "ShortTimeFormat is not filled in !");
                }

            }
            catch (Exception ex)
            {
                // Any exception, from loading or from reflection, is logged and turns the result
                // into false.
                _log.ErrorException("", ex);
                result = false;
            }

            if (result)
                Utils.Debug(_log, "CheckLanguageFile succeeded.");
            else
                Utils.Debug(_log, "CheckLanguageFile FAILED.");

            return result;
        }

        /// <summary>
        /// Creates Slovenian language resources
        /// </summary>
        public static void Create_sl_SI()
        {
            // The private constructor sets IsSingleSocketVersion to false, so this writes the
            // multi-socket Slovenian file.
            LanguageRes lang = sl_SI();

            lang.WriteToFile();
        }

        /// <summary>
        /// Builds the Slovenian language in memory without caching it or touching a file. It is
        /// used both to write the file and as the reference for CheckLanguageFile, so a text added
        /// here becomes required in every language file.
        /// </summary>
        private static LanguageRes sl_SI()
        {
            LanguageRes lang = new LanguageRes("sl-SI");

            lang.ShortTimeFormat = "HH:mm";
            lang.DecimalSeparator = ",";

            #region Messages on main screen (First line) ===============================================
            lang.FullLcd_AllSocketsTaken = "Vse vtičnice so zasedene ali rezervirane.";
            lang.FullLcd_AuthenticationCancelled = "Preklicali ste prijavo.";
            lang.FullLcd_CantAuthenticate = "Ne morem preveriti identifikacije. Poskusite znova.";
            lang.FullLcd_ChargedAmount = "Skupaj ste porabili {0}kWh. Hvala za polnjenje in srečno pot.";
            lang.FullLcd_ChargingEndedUnplugTheCable = "Vtičnica {0}: polnjenje končano. Izvlecite kabel.";
            lang.FullLcd_ChargingNotPossiblePowerLimit = "Zaradi omejitve moči polnjenje trenutno ni mogoče.";
            lang.FullLcd_ChargingStarted = "Polnjenje na vtičnici {0} se je pričelo.";
            lang.FullLcd_ChargingStopping = "Polnjenje na vtičnici {0} se zaustavlja.";
            lang.FullLcd_CheckingSocketStatePleaseWait = "Preverjam stanje vtičnice. Prosim, počakajte...";
            lang.FullLcd_LoginFailedContractEnded = "Prijava neuspešna. Pogodba je potekla.";
            lang.FullLcd_LoginFailedDisabledId = "Prijava neuspešna. Identifikacija izključena.";
            lang.FullLcd_LoginFailedDisabledUser = "Prijava neuspešna. Uporabnik izključen.";
            lang.FullLcd_LoginFailedIdHasNoContract = "Prijava neuspešna. Identifikacija brez pogodbe.";
            lang.FullLcd_LoginFailedTryAgain = "Prijava ni uspela. Prosim poskusite znova.";
            lang.FullLcd_LoginFailedUnknownError = "Prišlo je do neznane napake.";
            lang.FullLcd_LoginFailedUnknownUser = "Prijava neuspešna. Neznan uporabnik.";
            lang.FullLcd_LoginToEnableSocketX = "Prijavite se za vklop vtičnice {0}";
            lang.FullLcd_NoChargingWithoutReservation = "Postaja čaka na posodobitev. Polnjenje ni mogoče.";
            lang.FullLcd_PleaseWait = "Prosim, počakajte trenutek...";
            lang.FullLcd_PlugCableInReservedSocket = "Rezervirali ste vtičnico {0}. Prosim, priključite kabel v pravo vtičnico.";
            lang.FullLcd_PlugCableInSocketX = "Pozdravljeni, priključite kabel v vtičnico {0}";
            lang.FullLcd_PlugInCable = "Priključite kabel v vtičnico.";
            lang.FullLcd_PlugInCableInFreeSocket = "Pozdravljeni, priključite kabel v prosto vtičnico ({0}).";
            lang.FullLcd_PlugInCableOrLogin = "Priključite kabel v vtičnico ali se prijavite.";
            lang.FullLcd_ReservedSocketTaken = "Vaša vtičnica je žal zasedena. Izvlecite priključen kabel.";
            lang.FullLcd_ReservedSocketTakenUseAnother = "Vaša vtičnica je žal zasedena. Izvlecite kabel ali uporabite prosto vtičnico ({0}).";
            lang.FullLcd_SocketErrorTryAgain = "Prišlo je do napake na vtičnici. Izvlecite kabel in poskusite znova.";
            lang.FullLcd_SocketNotWorking = "Vtičnica {0} ne deluje";
            lang.FullLcd_SocketReservedAvailable = "Vtičnica {0} je prosta še {1} h. Prijavite se ali izberite drugo vtičnico.";
            lang.FullLcd_SocketReservedBlocked = "Vtičnica {0} je rezervirana. Prijavite se.";
            lang.FullLcd_SocketReservedUseAnother = "Vtičnica {0} je rezervirana. Uporabite drugo vtičnico ({1}).";
            lang.FullLcd_StationNotWorking = "Postaja ni v obratovanju";
            lang.FullLcd_WaitForAuthentication = "Počakajte trenutek, preverjam identifikacijo...";
            lang.FullLcd_WaitingForCarReady = "Čakam na odziv vozila...";
            lang.FullLcd_WelcomeScreen = "  POLNILNA POSTAJA         PROSTA          Prijavite se za         uporabo      ";
            lang.FullLcd_WelcomeScreenFreeCharge = "  POLNILNA POSTAJA         PROSTA          Priključite svoje          vozilo      ";
            #endregion

            #region Messages on chaging station screen (Second line, over socket status) ===============
            lang.HalfLcd_ChargingEnded = "Polnjenjekončano.";
            lang.HalfLcd_ChargingEndedUnplugTheCable = "Polnjenje končano!Izvlecite kabel.";
            lang.HalfLcd_ChargingPaused = "Vtičnica{0} Začasna ustavitevpolnjenja";
            lang.HalfLcd_ChargingStatus = "Vtičnica{0}Polnjenje v teku   {1}kWh";
            lang.HalfLcd_SocketAvailable = "Vtičnica{0} prosta";
            lang.HalfLcd_SocketNotWorking = "Vtičnica{0}ne deluje";
            lang.HalfLcd_SocketReservedAvailable = "Vtičnica{0}prosta še {1} ur";
            lang.HalfLcd_SocketReservedBlocked = "Vtičnica{0}   je    rezervi-   rana";
            lang.HalfLcd_WaitingForCarReady = "Čakam na odziv    vozila.";
            #endregion

            // Three custom characters, with MapIndex values 1, 2 and 3 set below; each pairs an
            // eight-byte Definition with the LocalCharacter entries that belong to it.
            lang.CharacterMaps = new CharMap[3];

            #region č (U+010D) == ?c
            CharMap ccaron = new CharMap();
            // Convert.ToByte with base 2 parses each eight-digit string as one byte, most
            // significant bit first. Indexes 0 to 7 are assigned, so Definition must hold at least
            // eight bytes.
            ccaron.Definition[0] = Convert.ToByte("00001010", 2);
            ccaron.Definition[1] = Convert.ToByte("00000100", 2);
            ccaron.Definition[2] = Convert.ToByte("00001111", 2);
            ccaron.Definition[3] = Convert.ToByte("00010000", 2);
            ccaron.Definition[4] = Convert.ToByte("00010000", 2);
            ccaron.Definition[5] = Convert.ToByte("00010000", 2);
            ccaron.Definition[6] = Convert.ToByte("00001111", 2);
            ccaron.Definition[7] = Convert.ToByte("00000000", 2);
            ccaron.MapIndex = 1;

            ccaron.LocalCharacters = new LocalCharacter[2];
            // Each LocalCharacter holds two bytes and a plain Substitution character; the small
            // and capital forms sit in the same map.
            ccaron.LocalCharacters[0] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000100", 2),
                SecondByte = Convert.ToByte("10001101", 2),
                Substitution = 'c'
            };//small c with caron (č)

            ccaron.LocalCharacters[1] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000100", 2),
                SecondByte = Convert.ToByte("10001100", 2),
                Substitution = 'C'
            };//CAPITAL C with caron (Č)

            lang.CharacterMaps[0] = ccaron;
            #endregion


            #region š (U+0161) 
            CharMap scaron = new CharMap();
            scaron.Definition[0] = Convert.ToByte("00001010", 2);
            scaron.Definition[1] = Convert.ToByte("00000100", 2);
            scaron.Definition[2] = Convert.ToByte("00001110", 2);
            scaron.Definition[3] = Convert.ToByte("00010000", 2);
            scaron.Definition[4] = Convert.ToByte("00001110", 2);
            scaron.Definition[5] = Convert.ToByte("00000001", 2);
            scaron.Definition[6] = Convert.ToByte("00011110", 2);
            scaron.Definition[7] = Convert.ToByte("00000000", 2);
            scaron.MapIndex = 2;

            scaron.LocalCharacters = new LocalCharacter[2];
            scaron.LocalCharacters[0] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000101", 2),
                SecondByte = Convert.ToByte("10100001", 2),
                Substitution = 's'
            };//small s with caron (š)

            scaron.LocalCharacters[1] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000101", 2),
                SecondByte = Convert.ToByte("10100000", 2),
                Substitution = 'S'
            };//CAPITAL S with caron (Š)

            lang.CharacterMaps[1] = scaron;
            #endregion

            #region ž (U+017E) == ?z
            CharMap zcaron = new CharMap();
            zcaron.Definition[0] = Convert.ToByte("00001010", 2);
            zcaron.Definition[1] = Convert.ToByte("00000100", 2);
            zcaron.Definition[2] = Convert.ToByte("00011111", 2);
            zcaron.Definition[3] = Convert.ToByte("00000010", 2);
            zcaron.Definition[4] = Convert.ToByte("00000100", 2);
            zcaron.Definition[5] = Convert.ToByte("00001000", 2);
            zcaron.Definition[6] = Convert.ToByte("00011111", 2);
            zcaron.Definition[7] = Convert.ToByte("00000000", 2);
            zcaron.MapIndex = 3;

            zcaron.LocalCharacters = new LocalCharacter[2];
            zcaron.LocalCharacters[0] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000101", 2),
                SecondByte = Convert.ToByte("10111110", 2),
                Substitution = 'z'
            };//small z with caron (ž)

            zcaron.LocalCharacters[1] = new LocalCharacter()
            {
                FirstByte = Convert.ToByte("11000101", 2),
                SecondByte = Convert.ToByte("10111101", 2),
                Substitution = 'Z'
            };//CAPITAL Z with caron (Ž)

            lang.CharacterMaps[2] = zcaron;
            #endregion

            // The returned object is not added to the cache, so it never satisfies a GetLanguage
            // lookup.
            return lang;
        }

        /// <summary>
        /// Creates language resources for English (GB).
        /// </summary>
        public static void Create_en_GB()
        {
            // Uses the private constructor, so the written file is the multi-socket English one.
            // Unlike sl_SI, this leaves CharacterMaps null.
            LanguageRes lang = new LanguageRes("en-GB");

            lang.ShortTimeFormat = "HH:mm";
            lang.DecimalSeparator = ".";

            #region Messages on main screen (First line) ===============================================
            lang.FullLcd_AllSocketsTaken = "All sockets are in use or reserved.";
            lang.FullLcd_AuthenticationCancelled = "You cancelled authentication.";
            lang.FullLcd_CantAuthenticate = "Cannot verify identification. Please try again.";
            lang.FullLcd_ChargedAmount = "Charged amount: {0}kWh. Thank you for charging.";
            lang.FullLcd_ChargingEndedUnplugTheCable = "Socket {0}: charging ended. Please unplug the cable.";
            lang.FullLcd_ChargingNotPossiblePowerLimit = "Charging is not possible due to power limit.";
            lang.FullLcd_ChargingStarted = "Charging started on socket {0}.";
            lang.FullLcd_ChargingStopping = "Charging is stopping on socket {0}.";
            lang.FullLcd_CheckingSocketStatePleaseWait = "Checking socket state. Please wait...";
            lang.FullLcd_LoginFailedContractEnded = "Could not login. Contract expired.";
            lang.FullLcd_LoginFailedDisabledId = "Could not login. This identification is disabled.";
            lang.FullLcd_LoginFailedDisabledUser = "Could not login. This user is disabled.";
            lang.FullLcd_LoginFailedIdHasNoContract = "Could not login. This identification has no contract.";
            lang.FullLcd_LoginFailedTryAgain = "Error occurred while logging in. Please try again.";
            lang.FullLcd_LoginFailedUnknownError = "Unknown error.";
            lang.FullLcd_LoginFailedUnknownUser = "Could not login. No such user.";
            lang.FullLcd_LoginToEnableSocketX = "Please login to start charging on socket {0}";
            lang.FullLcd_NoChargingWithoutReservation = "Charging station is awaiting updates. Charging is not possible.";
            lang.FullLcd_PleaseWait = "Please wait...";
            lang.FullLcd_PlugCableInReservedSocket = "You reserved socket {0}. Please plug the cable in reserved socket.";
            lang.FullLcd_PlugCableInSocketX = "Hello, please plug the cable in socket {0}";
            lang.FullLcd_PlugInCable = "Please plug in the cable.";
            lang.FullLcd_PlugInCableInFreeSocket = "Hello, please plug the cable in available socket ({0}).";
            lang.FullLcd_PlugInCableOrLogin = "Plug in the cable or log in.";
            lang.FullLcd_ReservedSocketTaken = "Sorry, your socket is not available. Unplug the cable.";
            lang.FullLcd_ReservedSocketTakenUseAnother = "Sorry, your socket is not available. Use another socket ({0}).";
            lang.FullLcd_SocketErrorTryAgain = "There was an error. Unplug the cable and try again.";
            lang.FullLcd_SocketNotWorking = "Socket {0} is not working";
            lang.FullLcd_SocketReservedAvailable = "Socket {0} is available for {1} more h. Log in or use another socket.";
            lang.FullLcd_SocketReservedBlocked = "Socket {0} is reserved. Please log in.";
            lang.FullLcd_SocketReservedUseAnother = "Socket {0} is reserved. Use another socket ({1}).";
            lang.FullLcd_StationNotWorking = "Station is not working";
            lang.FullLcd_WelcomeScreen = "  CHARGING STATION       AVAILABLE         Log in to start        charging      ";
            lang.FullLcd_WelcomeScreenFreeCharge = "  CHARGING STATION       AVAILABLE          Connect your           vehicle      ";
            lang.FullLcd_WaitForAuthentication = "Please wait, checking identification...";
            lang.FullLcd_WaitingForCarReady = "Waiting for vehicle...";
            #endregion

            #region Messages on chaging station screen (Second line, over socket status) ===============
            lang.HalfLcd_ChargingEnded = "Charging complete.";
            lang.HalfLcd_ChargingEndedUnplugTheCable = "Charging complete!Unplug   the cable";
            lang.HalfLcd_ChargingPaused = "Socket {0} Charging paused";
            lang.HalfLcd_ChargingStatus = "Socket {0} Charging {1}kWh";
            lang.HalfLcd_SocketAvailable = "Socket {0} available";
            lang.HalfLcd_SocketNotWorking = "Socket {0}  is not   working";
            lang.HalfLcd_SocketReservedAvailable = "Socket {0} available   for    {1} h ";
            lang.HalfLcd_SocketReservedBlocked = "Socket {0} reserved";
            lang.HalfLcd_WaitingForCarReady = "Waiting     for    vehicle";
            #endregion

            // Writes directly instead of returning the object, so the English texts are not
            // available to CheckLanguageFile as a reference.
            lang.WriteToFile();
        }

        /// <summary>
        /// Builds a relative path; e.g. ("en-GB", true) ends in "LanguageRes.en-GB.SS.xml" and
        /// ("en-GB", false) in "LanguageRes.en-GB.xml".
        /// </summary>
        private static string GetResourcesPath(string cultureName, bool isSingleSocketVersion)
        {
            if (isSingleSocketVersion)
                return "NANDFlash\\Zenvibex\\LanguageRes\\LanguageRes." + cultureName + ".SS.xml";
            else
                return "NANDFlash\\Zenvibex\\LanguageRes\\LanguageRes." + cultureName + ".xml";
        }
        /// <summary>
        /// Deserializes the culture's file for the current socket layout, caches it and returns it;
        /// any failure is logged and returns null with nothing cached.
        /// </summary>
        private static LanguageRes GetLanguageRes(string cultureName)
        {
            FileStream fs = null;
            LanguageRes lr = null;

            string resourcesPath = GetResourcesPath(cultureName, UseSingleSocketConfiguration);

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LanguageRes));
                fs = File.OpenRead(resourcesPath);

                lr = serializer.Deserialize(fs) as LanguageRes;
                // Culture and layout are overwritten so the cache entry matches the key that
                // GetLanguage and GetDefaultLanguage search for. If the file deserializes to null,
                // this line throws and the general catch below leaves the result null.
                lr.CultureName = cultureName;

                lr.IsSingleSocketVersion = UseSingleSocketConfiguration;
                _languageResources.Add(lr);
            }
            catch (FileNotFoundException ex)
            {
                // A missing file is also sent as a monitoring event carrying the path; other
                // errors are only logged.
                _log.ErrorException("", ex);
                MonitoringHelper.SendEvent(EventType.MissingLanguageFile, "", resourcesPath);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Closing in finally releases the file even when deserialization fails.
                if (fs != null)
                    fs.Close();
            }

            return lr;
        }

        /// <summary>
        /// Serializes this instance to its resource file and replaces any existing file. Errors are
        /// logged and swallowed, so callers get no signal that writing failed.
        /// </summary>
        public void WriteToFile()
        {
            TextWriter tw = null;
            // Placeholder so the log message has a value if the serializer constructor throws
            // before the path is computed.
            string path = "[unknown]";

            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(LanguageRes));
                path = GetResourcesPath(CultureName, IsSingleSocketVersion);
                tw = File.CreateText(path);
                serializer.Serialize(tw, this);
                tw.Flush();
            }
            catch (Exception ex)
            {
                _log.ErrorException("Error while writing to " + path, ex);
            }
            catch
            {
                _log.Error("LanguageRes.WriteToFile: Unknown exception!");
            }
            finally
            {
                if (tw != null)
                {
                    // Close has its own try, so a failure there is logged instead of escaping the
                    // finally block.
                    try
                    {
                        tw.Close();
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("Error closing file " + path, ex);
                    }
                }
            }
        }

        #endregion

    }
}
