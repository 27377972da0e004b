using System;
using System.Collections.Generic;
using System.Linq;

using System.Text;
using Zenvibex.WinCE;
using Zenvibex.WinCE.Lcd;
using Zenvibex.WinCE.ZenvibexGpio;

using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.Threading;
using System.Diagnostics;

namespace Zenvibex.ObraNia.ChargingStation.Common
{
    public static class LcdHelper
    {

        #region Class level variables

        private const byte CharacterDelimiter = 0;
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();

        private static ZenvibexGpioLcdTransferProvider _lcdProvider = null;
        private static LcdDisplay _lcd = null;

        private static TimeSpan _minFullScreenExposureTime = new TimeSpan(0, 0, 10);
        private static Stopwatch _fullScreenDisplayedWatch = new Stopwatch();

        public static int NrOfChSpots = 2;

        private static Timer _halfScreenTimer = new Timer(HalfScreenTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        private static int _halfScreenTimerInterval = 5000;

        private static Timer _reinitializationTimer = new Timer(ReinitializationTimer_Tick, null, Timeout.Infinite, Timeout.Infinite);
        private static int _reinitializationTimerInterval = 60000;

        private static ReaderWriterLock _lockWriting = new ReaderWriterLock("LcdHelper._lockWriting");
        private static Dictionary<int, List<LocalCharacter>> _chars = new Dictionary<int, List<LocalCharacter>>();

        private static int _halfLcdColumns = 9;

        private static string _leftText = "";
        private static string _leftCulture = "";
        private static string _rightText = "";
        private static string _rightCulture = "";

        private static byte[] _lastWrittenBytes = null;

        #endregion

        #region LcdWrittenTo Event

        public class LcdWrittenToEventArgs
        {
            public bool IsFullScreen { get; set; }
            public string FullScreenText { get; set; }
            public string LeftSideText { get; set; }
            public string RightSideText { get; set; }
        }

        public delegate void LcdWrittenHandler(object sender, LcdWrittenToEventArgs e);
        public static event LcdWrittenHandler LcdWrittenTo;

        /// <summary>
        /// Wraps the event invocation
        /// </summary>
        /// <param name="fullScreenText"></param>
        private static void OnLcdWrittenTo(string fullScreenText)
        {
            LcdWrittenToEventArgs e = new LcdWrittenToEventArgs();
            e.FullScreenText = fullScreenText;
            e.IsFullScreen = true;

            LastLcdStatus = e;

            if (LcdWrittenTo != null)
                LcdWrittenTo(null, e);
            
        }

        /// <summary>
        /// Wraps the event invocation
        /// </summary>
        /// <param name="leftText"></param>
        /// <param name="rightText"></param>
        private static void OnLcdWrittenTo(string leftText, string rightText)
        {
            LcdWrittenToEventArgs e = new LcdWrittenToEventArgs();
            e.LeftSideText = leftText;
            e.RightSideText = rightText;
            e.IsFullScreen = false;

            LastLcdStatus = e;

            if (LcdWrittenTo != null)
                LcdWrittenTo(null, e);

        }

        #endregion

        #region Delegates

        public static LcdWrittenToEventArgs LastLcdStatus { get; set; }

        /// <summary>
        /// Delegate defining the signature of the method which should return a part of the text display
        /// </summary>
        /// <param name="lcdText">string to write to LCD</param>
        /// <param name="cultureName">MS cultureName</param>
        /// <returns></returns>
        public delegate ChSpotAvailabilityEnum GetLcdTextDelegate(out string lcdText, out string cultureName);

        /// <summary>
        /// Return text for the left side of LCD display
        /// </summary>
        public static GetLcdTextDelegate LeftTextMethod { get; set; }

        /// <summary>
        /// Return text for the right side of LCD display
        /// </summary>
        public static GetLcdTextDelegate RightTextMethod { get; set; }



        /// <summary>
        /// Delegate for NewSoftwareInstallationCheck
        /// </summary>
        public delegate void NewSoftwareInstallationCheckDelegate();

        /// <summary>
        /// Stores the method which has to be called on every timer tick to see if a new software installation package has been put into the USB memory stick
        /// </summary>
        public static NewSoftwareInstallationCheckDelegate NewSoftwareInstallationCheck { get; set; }
        #endregion

        /// <summary>
        /// Helper method to get the current value of _inFullScreenMode variable.
        /// Calling this method requires a lock.
        /// 
        /// </summary>
        /// <param name="lockAcquired"></param>
        /// <returns></returns>
        private static bool GetInFullScreenMode(bool lockAcquired)
        {
            #region Arg.check
            if (!lockAcquired)
                throw new ApplicationException("GetInFullScreenMode method requires a lock");
            #endregion

            return _inFullScreenMode;
        }

        /// <summary>
        /// Method to set the value of _inFullScreenMode variable
        /// Calling this method requires a lock.
        /// 
        /// </summary>
        /// <param name="newValue"></param>
        /// <param name="lockAcquired"></param>
        private static void SetInFullScreenMode(bool newValue, bool lockAcquired)
        {
            #region Arg.check
            if (!lockAcquired)
                throw new ApplicationException("SetInFullScreenMode method requires a lock");
            #endregion

            try
            {
                // Turning half-screen mode on while already in it does nothing, so repeated calls
                // do not restart the timer.
                if (!_inFullScreenMode && !newValue)
                    return;

                _inFullScreenMode = newValue;
                if (_inFullScreenMode)
                {
                    //restart the stopwatch because the fullscreen mode just turned on
                    _fullScreenDisplayedWatch.Reset();
                    _fullScreenDisplayedWatch.Start();

                    //turn off the halfscreen timer because the fullscreen mode just turned on
                    _halfScreenTimer.Change(Timeout.Infinite, Timeout.Infinite);

                    //clear the saved half screen values because the fullscreen mode was turned on
                    _leftText = "";
                    _rightText = "";
                }
                else
                {
                    //fullscreen mode just turned off
                    _fullScreenDisplayedWatch.Stop();

                    //check how much time is remaining in the fullscreen exposure time, and even if fullscreenmode is already off, 
                    // also update it immediately becase there messages have just arrived which are needed to be displayed
                    if (_fullScreenDisplayedWatch.Elapsed < _minFullScreenExposureTime)
                    {


                        // Delays the first half-screen refresh until the full-screen message has
                        // been visible for 10 seconds. Example: 3.2 s elapsed gives a due time of
                        // 6800 ms, then ticks every 5000 ms.
                        int dueTime = (int)_minFullScreenExposureTime.Subtract(_fullScreenDisplayedWatch.Elapsed).TotalMilliseconds;
                        _halfScreenTimer.Change(dueTime, _halfScreenTimerInterval);
                    }
                    else
                        _halfScreenTimer.Change(0, _halfScreenTimerInterval);
                }
            }
            catch (Exception ex)
            {
                _log.Debug("", ex);
            }
        }

        /// <summary>
        /// Lazy loading for LCD display
        /// </summary>
        private static LcdDisplay LcdDisplay
        {
            get
            {
                #region Arg.check
                if (_isDisposed)
                {
                    throw new ApplicationException("LcdDisplay was called, but is already disposed");
                }


                #endregion

                try
                {


                    // Creation happens on first access only; on failure null is returned and
                    // callers then throw on use, which their own catch blocks log.
                    if (_lcd == null)
                    {

                        //define which GPIO ports are connected to which signals
                        ZenvibexGpioPinDefinition db7Definition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.DB7_LOW, HIGH = ZenvibexGpioPinEnum.DB7_HIGH };
                        ZenvibexGpioPinDefinition db6Definition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.DB6_LOW, HIGH = ZenvibexGpioPinEnum.DB6_HIGH };
                        ZenvibexGpioPinDefinition db5Definition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.DB5_LOW, HIGH = ZenvibexGpioPinEnum.DB5_HIGH };
                        ZenvibexGpioPinDefinition db4Definition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.DB4_LOW, HIGH = ZenvibexGpioPinEnum.DB4_HIGH };
                        ZenvibexGpioPinDefinition enDefinition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.EN_LOW, HIGH = ZenvibexGpioPinEnum.EN_HIGH };
                        ZenvibexGpioPinDefinition rsDefinition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.RS_LOW, HIGH = ZenvibexGpioPinEnum.RS_HIGH };
                        ZenvibexGpioPinDefinition rwDefinition = new ZenvibexGpioPinDefinition() { LOW = ZenvibexGpioPinEnum.RW_LOW, HIGH = ZenvibexGpioPinEnum.RW_HIGH };

                        _lcdProvider = 
                            new ZenvibexGpioLcdTransferProvider(db7Definition, db6Definition, db5Definition, db4Definition, enDefinition, rsDefinition, rwDefinition);
                       
                        _lcd = new LcdDisplay(_lcdProvider);

                        // load the character sets for the current culture from the config file
                        LanguageRes language = LanguageRes.GetDefaultLanguage();
                        DefineLocalCharacters(language.CharacterMaps, language.CultureName, true, _log);


                        // The display is begun only after custom characters are created;
                        // ReinitializeLcdDisplay later calls Begin again without recreating them.
                        _lcd.Begin(Const.LcdColumns, Const.LcdLines);


                        // set re-initialization timer to disitribute the start times - so that the Begin call wont happen at the same time for every spot
                        _reinitializationTimer.Change(_reinitializationTimerInterval, _reinitializationTimerInterval);

                    }
                    return _lcd;
                    
                }
                catch (Exception ex)
                {
                    _log.Debug("", ex);
                    return null;
                    
                }
                finally
                {
                }

                

               
            }
        }


        #region Local chars

        /// <summary>
        /// Sets the character set for the current culture from the resource language file
        /// to be used for converting the lcd characters, and makes the LCD device load these new
        /// special characters to its memory
        /// 
        /// The only parameter is the LanguageRes instance, which in principal should be sent from the client
        /// application SetLocalCharacters WCF call, and then only because this assembly does not know how to try
        /// and fetch the characters mapping from LCD  resource files, since the current Resources assembly
        /// checks which resources folder to use from the appsettings.config file, which is different for 
        /// the client applications and this assembly
        /// 
        /// </summary>
        /// <param name="language"></param>
        public static void DefineLocalCharacters(LanguageRes language)
        {
            DefineLocalCharacters(language.CharacterMaps, language.CultureName, false, _log);
        }

        /// <summary>
        /// Parses an array of character definitions and inserts the values into the character definition dictionary
        /// which is then used to generate the string to send to display in a LCD SetFullScreen call
        /// </summary>
        /// <param name="maps"></param>
        /// <param name="cultureName"></param>
        /// /// <param name="loadCharMap"></param>
        /// <param name="log"></param>
        private static void DefineLocalCharacters(CharMap[] maps, string cultureName, bool loadCharMap, ZenvibexLogger log)
        {
            #region Arg check
            if (maps == null)
            {
                log.Warn("DefineLocalCharacters was called, but there were no character maps. CultureName: " + cultureName );
                return;
            }
            #endregion
            try
            {
                foreach (CharMap map in maps)
                {
                    if (map.LocalCharacters == null)
                        continue; // nothing to do here -- if there are no chars to localize...

                    // load the local chars
                    if (loadCharMap)
                        _lcd.CreateChar(map.MapIndex, map.Definition);

                    // report back to the map object that it is loaded
                    map.IsCharacterMapLoaded = loadCharMap;

                    foreach (LocalCharacter character in map.LocalCharacters)
                    {
                        character.IsCharacterMapLoaded = map.IsCharacterMapLoaded;
                        character.CharMapIndex = map.MapIndex;

                        // Entries are keyed by the first UTF-8 byte; a repeated first/second byte
                        // pair is kept only once, the first definition winning.
                        if (_chars.ContainsKey(character.FirstByte))
                        {
                            // there already is a local char definition with the same first byte in
                            // the dictionary - as long as the second byte is different, we're ok 
                            // and insert the object.
                            // If not, we skip the insertion and assume that the config file is wrong (Bug #00686)
                            var charsDefinedWithSameFirstByte = _chars[character.FirstByte];
                            int sameSecondByteCount = charsDefinedWithSameFirstByte.Where(c => c.SecondByte == character.SecondByte).Count();
                            if (sameSecondByteCount == 0)
                            {
                                charsDefinedWithSameFirstByte.Add(character);
                                // The list is rebuilt sorted by second byte after every insertion.
                                List<LocalCharacter> ordered = charsDefinedWithSameFirstByte.OrderBy(c => c.SecondByte).ToList();
                                _chars[character.FirstByte] = ordered;
                            }

                        }
                        else
                        {
                            // first time we see that first byte, so create a new entry

                            var list = new List<LocalCharacter>();
                            list.Add(character);
                            _chars[character.FirstByte] = list;
                        }

                    } // foreach character
                } // foreach map
            }
            catch (Exception ex)
            {
                log.ErrorException("Error in DefineLocalCharacters", ex);
            }
            finally
            {
            }
        }

        #endregion

        /// <summary>
        /// Helper method to re-initialize the Lcd, which was possibly turned off or disturbed by some electrical voltage/discharge
        /// Calling this method requires a lock
        /// 
        /// </summary>
        private static void ReinitializeLcdDisplay(bool lockAcquired)
        {
            #region Arg.check
            if (!lockAcquired)
                throw new ApplicationException("ReinitializeLcdDisplay method requires a lock");
            #endregion

            try
            {
                LcdDisplay.Begin(Const.LcdColumns, Const.LcdLines);

                //write the last stored bytes, to be consistent with what our latest Lcd status says, when the timer has ticked
                if (_lastWrittenBytes != null)
                    LcdDisplay.Write(_lastWrittenBytes, 0, _lastWrittenBytes.Length);

            }
            catch (Exception ex)
            {
                _log.Debug("", ex);
            }
        }

    
        /// <summary>
        /// Helper method to re-initialize the Lcd, which was possibly turned off or disturbed by some electrical voltage/discharge
        /// 
        /// </summary>
        public static void ReinitializeLcdDisplay()
        {
            bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "ReinitializeLcdDisplay");
            try
            {
                ReinitializeLcdDisplay(lockAcquired);
            }
            finally
            {
                _lockWriting.ReleaseWriterLock();
            }
        }

        public static void TurnOnHalfScreenDisplay()
        {
            _log.Debug("TurnOnHalfScreenDisplay");
            bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "TurnOnHalfScreenDisplay");
            try
            {
                // Turn off the in-full-screen-mode flag. The timer being turned on from here 
                SetInFullScreenMode(false, lockAcquired);
            }
            finally
            {
                _lockWriting.ReleaseWriterLock();
            }
        }

        private static bool _isReinitializationTimerTickExecuting = false;
        private static void ReinitializationTimer_Tick(object stateInfo)
        {
            // Skips a tick while the previous one still runs or after disposal; the flag is read
            // outside the lock.
            if (_isReinitializationTimerTickExecuting || _isDisposed)
                return;

            bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "ReinitializationTimer_Tick");
            try
            {
                _isReinitializationTimerTickExecuting = true;
                ReinitializeLcdDisplay(lockAcquired);
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                _isReinitializationTimerTickExecuting = false;
                _lockWriting.ReleaseWriterLock();
            }
        }

        #region HalfScreen mode

        /// <summary>
        /// Indicates whether the full screen text is being displayed.
        /// When Full ScreenText is displayed, the half screen timer is parked
        /// 
        /// </summary>
        private static bool _inFullScreenMode = true;

        private static void HalfScreenTimer_Tick(object stateInfo)
        {
            try
            {
                #region Get the fullscreen mode

                bool fullScreenMode = false;
                // The lock is held only to read the mode, then released so the text delegates run
                // unlocked.
                bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "HalfScreenTimer_Tick");
                try
                {
                    fullScreenMode = GetInFullScreenMode(lockAcquired);
                }
                finally
                {
                    _lockWriting.ReleaseWriterLock();
                    lockAcquired = false;
                }

                #endregion


                if (fullScreenMode)
                {
                    // Parks the timer; SetInFullScreenMode(false) restarts it.
                    _halfScreenTimer.Change(Timeout.Infinite, Timeout.Infinite);
                    return;
                }

                //this should be always up to date, since a chspot is always iterating each minute
                bool isOperationalState = true;

                bool isSoftwareInstallationCheckNeeded = false;
                
                
                ChSpotAvailabilityEnum chSpot1Availability = ChSpotAvailabilityEnum.NotWorking;
                
                string chSpot1Text = "";
                string chSpot1Culture = "";

                if (LeftTextMethod != null)
                    chSpot1Availability = LeftTextMethod(out chSpot1Text, out chSpot1Culture);

                if (NrOfChSpots > 1)
                {
                    // Pads to 36 chars (9 columns x 4 rows) so the comparison with the cached
                    // texts and the later Substring calls always have enough characters.
                    chSpot1Text = chSpot1Text.PadRight(_halfLcdColumns * Const.LcdLines, ' ');
                }


                // The welcome screen replaces the split view only when every charging point
                // reports Available.
                isOperationalState = (chSpot1Availability == ChSpotAvailabilityEnum.Available);
                isSoftwareInstallationCheckNeeded =  chSpot1Availability==ChSpotAvailabilityEnum.Charging ||
                    chSpot1Availability == ChSpotAvailabilityEnum.ChargingPaused ||
                    chSpot1Availability == ChSpotAvailabilityEnum.WaitingForCarReady;


                ChSpotAvailabilityEnum chSpot2Availability = ChSpotAvailabilityEnum.NotWorking;
                string chSpot2Text = "";
                string chSpot2Culture = "";
                if (NrOfChSpots > 1)
                {
                    if (RightTextMethod != null)
                        chSpot2Availability = RightTextMethod(out chSpot2Text, out chSpot2Culture);
                
 			        chSpot2Text = chSpot2Text.PadRight(_halfLcdColumns * Const.LcdLines, ' ');
                        isOperationalState = isOperationalState && (chSpot2Availability == ChSpotAvailabilityEnum.Available);

                        if (!isSoftwareInstallationCheckNeeded)
                        {
                            isSoftwareInstallationCheckNeeded =
                                                    chSpot2Availability == ChSpotAvailabilityEnum.Charging ||
                                                    chSpot2Availability == ChSpotAvailabilityEnum.ChargingPaused ||
                                                    chSpot2Availability == ChSpotAvailabilityEnum.WaitingForCarReady;
                        }
                }



                //if it is in the Available mode, welcome screen should be displayed, 
                // so that the GUI prompts the user to put a key, start pressing keys, or swipe a RFID key

                string welcomeScreenText = "";
                string welcomeScreenCulture = "";
                if (isOperationalState)
                {
                    LanguageRes lang = LanguageRes.GetDefaultLanguage();
                    welcomeScreenText = GetWelcomeScreen(lang.FullLcd_WelcomeScreen, lang.FullLcd_WelcomeScreenFreeCharge);
                    welcomeScreenCulture = lang.CultureName;
                }


                //following lines serve the purpose to update the info files during charging on the USB device only 
                if (isSoftwareInstallationCheckNeeded)
                {
                    if (NewSoftwareInstallationCheck != null)
                    {
                        NewSoftwareInstallationCheck();
                        // Rechecks the mode read before the delegate; a full-screen message it
                        // wrote is kept by the check under the lock below.
                        if (fullScreenMode)
                            return;
                    }
                }

                // Update display only if texts need updating
                if (_leftText != chSpot1Text || _rightText != chSpot2Text)
                {
                    _log.Debug("HalfScreenTimer_Tick");

                    #region Update display

                    if (chSpot1Culture == "")
                        chSpot1Culture = LanguageRes.DefaultCulture;

                    _leftText = chSpot1Text;
                    _leftCulture = chSpot1Culture;

                    if (chSpot2Culture == "")
                        chSpot2Culture = LanguageRes.DefaultCulture;

                    _rightText = chSpot2Text;
                    _rightCulture = chSpot2Culture;

                    lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "HalfScreenTimer_Tick");
                    try
                    {
                        // A full-screen message written since the mode was read (by the
                        // installation check or another thread) stays; the texts are cleared as
                        // SetInFullScreenMode does, so the next half-screen tick writes them.
                        if (GetInFullScreenMode(lockAcquired))
                        {
                            _leftText = "";
                            _rightText = "";
                        }
                        else if (NrOfChSpots > 1)
                        {
                            if (welcomeScreenText == "")
                                WriteHalfScreen();
                            else
                            {
                                // Write itself does not raise the event, so it is raised here.
                                Write(welcomeScreenText, welcomeScreenCulture, lockAcquired);
                                OnLcdWrittenTo(welcomeScreenText);
                            }
                        }
                        else
                        {
                            if (welcomeScreenText == "")
                                WriteFullScreenPrivate(_leftCulture, _leftText, true, lockAcquired);
                            else
                            {
                                Write(welcomeScreenText, welcomeScreenCulture, lockAcquired);
                                OnLcdWrittenTo(welcomeScreenText);
                            }
                        }
                    }
                    finally
                    {
                        _lockWriting.ReleaseWriterLock();
                    }
                    #endregion
                }

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
            }
        }

        internal static string GetWelcomeScreen(string FullLcd_WelcomeScreen, string FullLcd_WelcomeScreenFreeCharge)
        {
            if (ChStatSettings.Current.RequiresAuthentication)
                return FullLcd_WelcomeScreen;
            else
                return FullLcd_WelcomeScreenFreeCharge;
        }

        public static void WriteWelcomeScreen()
        {
            try
            {
                LanguageRes lang = LanguageRes.GetDefaultLanguage();
                string lcdText = GetWelcomeScreen(lang.FullLcd_WelcomeScreen, lang.FullLcd_WelcomeScreenFreeCharge);
                string cultureName = lang.CultureName;

                bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "WriteWelcomeScreen");
                try
                {
                    Write(lcdText, cultureName, lockAcquired);
                }
                finally
                {
                    _lockWriting.ReleaseWriterLock();
                }
                OnLcdWrittenTo(lcdText);
            }
            finally
            {
            }
        }

        /// <summary>
        /// Writes the text to half screen - using the latest stored left and right 
        /// texts.
        /// </summary>
        private static void WriteHalfScreen()
        {
            try
            {


                StringBuilder sb = new StringBuilder(80);
                // Padding is repeated here because the cached texts may have been set without it.
                _leftText = _leftText.PadRight(_halfLcdColumns * Const.LcdLines, ' ');
                _rightText = _rightText.PadRight(_halfLcdColumns * Const.LcdLines, ' ');


                // build up the texts
                ByteArray fullText = new ByteArray(80);
                // row1
                byte[] separator = TranslateToLcdCodes(" |", "en-GR");
                // Each half row is 9 chars, plus the 2-char separator, plus 9 on the right, making
                // 20 columns; four rows give 80 bytes, the ByteArray capacity.
                byte[] leftText = TranslateToLcdCodes((_leftText.Substring(0, _halfLcdColumns)), _leftCulture);
                byte[] rightText = TranslateToLcdCodes((_rightText.Substring(0, _halfLcdColumns)), _rightCulture);
                fullText.Append(leftText).Append(separator).Append(rightText);

                // row2
                leftText = TranslateToLcdCodes((_leftText.Substring(2 * _halfLcdColumns, _halfLcdColumns)), _leftCulture);
                rightText = TranslateToLcdCodes((_rightText.Substring(2 * _halfLcdColumns, _halfLcdColumns)), _rightCulture);

                fullText.Append(leftText).Append(separator).Append(rightText);

                // row3
                leftText = TranslateToLcdCodes((_leftText.Substring(_halfLcdColumns, _halfLcdColumns)), _leftCulture);
                rightText = TranslateToLcdCodes((_rightText.Substring(_halfLcdColumns, _halfLcdColumns)), _rightCulture);

                fullText.Append(leftText).Append(separator).Append(rightText);

                // row4
                leftText = TranslateToLcdCodes((_leftText.Substring(3 * _halfLcdColumns, _halfLcdColumns)), _leftCulture);
                rightText = TranslateToLcdCodes((_rightText.Substring(3 * _halfLcdColumns, _halfLcdColumns)), _rightCulture);

                fullText.Append(leftText).Append(separator).Append(rightText);


                // Finally, write to display
                LcdDisplay lcd = LcdDisplay;

                // Clear precedes the write; the bytes are stored first so reinitialisation can
                // replay them.
                lcd.Clear();
                _lastWrittenBytes = fullText.GetData();
                lcd.Write(_lastWrittenBytes, 0, _lastWrittenBytes.Length);


                OnLcdWrittenTo(_leftText, _rightText);

            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);

                // Called from HalfScreenTimer_Tick while its writer lock is already held, so this
                // fallback acquires the same lock again.
                bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "WriteHalfScreen");
                try
                {
                    // An 80-space string satisfies Write's minimum length and blanks the screen.
                    Write((" ").PadRight(80, ' '), LanguageRes.DefaultCulture, lockAcquired);
                }
                finally
                {
                    _lockWriting.ReleaseWriterLock();
                }
                OnLcdWrittenTo("");
            }
            finally
            {
            }
        }

        #endregion

        #region Writing


        /// <summary>
        /// Write the text to the displays full (4x20) screen
        /// </summary>
        /// <param name="text"></param>
        public static void WriteFullScreen(string cultureName, string resourceString, params string[] parameters)
        {
            bool lockAcquired = _lockWriting.AcquireWriterLock(Const.LongLockingWait, "WriteFullScreen");
            try
            {
                #region Prepare text

                // Entering full-screen mode parks the half-screen timer and starts the 10 s
                // minimum exposure.
                SetInFullScreenMode(true, lockAcquired);

                string text = "";
                try
                {
                    // A format failure (null or mismatched placeholders) falls back to the raw
                    // string so something is still shown.
                    text = string.Format(resourceString, parameters);
                }
                catch (Exception ex)
                {
                    string coreText;
                    if (resourceString != null)
                    {
                        coreText = resourceString;
                        text = resourceString;
                    }
                    else
                    {
                        coreText = "text is null";
                        text = "";
                    }

                    _log.ErrorException("Error while processing text: " + coreText, ex);
                }

                _log.Info("LCD " + DateTime.Now.ToString("hh:mm:ss") + ": " + text);
                WriteFullScreenPrivate(cultureName, text, true, lockAcquired);
                #endregion
            }
            catch (Exception ex)
            {
                _log.Debug("", ex);
            }
            finally
            {
                _lockWriting.ReleaseWriterLock();
            }
        }

        /// <summary>
        /// Write the text to the displays full (4x20) screen
        /// </summary>
        /// <param name="text"></param>
        private static void WriteFullScreenPrivate(string cultureName, string text, bool breakUpText, bool lockAcquired)
        {
            #region Arg check
            if (!lockAcquired)
                throw new ApplicationException("WriteFullScreen method requires a lock");
            #endregion

            try
            {
                // set the in full screen mode variable
                SetInFullScreenMode(true, lockAcquired);

                if (text == null || text == "")
                {
                    LcdDisplay.Clear();
                    _lastWrittenBytes = null;
                    OnLcdWrittenTo("");
                    return;
                }

                string plainText = text; // for event use - we'll need the original
                if (breakUpText)
                    text = BreakUpText(text);

                int maxChars = 80;
                if (text.Length > maxChars)
                    text = text.Substring(0, maxChars);

                // if the text is small enough, we center it
                if (text.Length < maxChars)
                {
                    // Texts of up to 40 chars are shifted right by 20 so they start on the next
                    // row of the 80-char buffer.
                    if (text.Length <= 40)
                    {
                        // mid-pad (center the text) if the text is only one (or a 1.5) line long
                        text = text.PadLeft(text.Length + Const.LcdColumns, ' ');
                    }

                    // right-pad
                    text = text.PadRight(maxChars, ' ');
                }

                Write(text, cultureName, lockAcquired);

                OnLcdWrittenTo(plainText);
            }
            finally
            {
               
            }
        }

        private static void Write(string text, string cultureName, bool lockAcquired)
        {
            #region Arg check
            if (!lockAcquired)
                throw new ApplicationException("Write method requires a lock");

            // Texts shorter than 80 chars are refused and only logged; callers must pad first.
            if (text.Length < 80)
            {
                Utils.Error(_log, "BUG: Trying to write text that is too short (\"" + text + "\")");
                return;
            }
            #endregion

            // lcd has a line format 0x00, 0x40, 0x14, 0x54 for each first char of the row

            string[] displayRows = new string[Const.LcdLines];
            displayRows[0] = text.Substring(0, Const.LcdColumns);
            // Rows are taken out of order because the display's second row follows its first in
            // memory only after the third; text chars 20-39 go to address 0x14, chars 40-59 to
            // 0x40. Writing the four slices in sequence places text row 1 on screen row 2 and vice
            // versa.
            displayRows[2] = text.Substring(Const.LcdColumns, Const.LcdColumns);
            displayRows[1] = text.Substring(Const.LcdColumns * 2, Const.LcdColumns);
            displayRows[3] = text.Substring(Const.LcdColumns * 3, Const.LcdColumns);

            LcdDisplay lcd = LcdDisplay;
            lcd.Clear();
            // 160 bytes allows for cultures where untranslated text expands to two UTF-8 bytes per
            // char.
            ByteArray fullText = new ByteArray(160);

            for (int i = 0; i < displayRows.Length; i++)
            {
                byte[] bytes = TranslateToLcdCodes(displayRows[i], cultureName);
                fullText.Append(bytes);
                lcd.Write(bytes, 0, bytes.Length);
            }
            _lastWrittenBytes = fullText.GetData();
        }

        #region offset  ShowCharacterCapabilities

        private static int offset = 0;
        public static void ShowCharacterCapabilities()
        {
            // variable offset is used to offset the characters displayed on the lcd, every tick 
            // the display is shifted by 80 characters to allow access to all 256 chars

            byte[] bytes = new byte[80];

            for (int i = 0; i < 80; i++)
            {
                // Shows 80 consecutive display codes; offset steps 0, 80, 160, 240, then wraps to
                // 0, and the byte cast wraps values past 255.
                bytes[i] = (byte)(i + offset);
            }

            LcdDisplay lcd = LcdDisplay;
            lcd.Clear();
            lcd.Write(bytes, 0, 80);
            offset += 80;

            if (offset > 240)
                offset = 0;
        }

        #endregion
        #endregion

        #region Enconding conversions


        /// <summary>
        /// _greekCodes[N] = code for Greek Character with UTF8 code 206 145+N
        /// </summary>
        private static byte[] _greekCodes = new byte[25] {
            65,66,212,127,69,90,72,214,73,75,215,
            77,78,216,79,217,80,0,218,84,89,
            220,88,221,222};

        public static byte[] TranslateToLcdCodes(string utf8Text, string cultureName)
        {
            try
            {

                byte[] decodedText = Encoding.UTF8.GetBytes(utf8Text);

                if (cultureName == "sl-SI" || cultureName == "hr-HR")
                {
                    #region Slovene and Croatian character mapping
                    ByteArray bytes = new ByteArray(decodedText.Length);

                    for (int i = 0; i < decodedText.Length; i++)
                    {
                        bool isLocal = false;

                        if (_chars.ContainsKey(decodedText[i]))
                        {
                            List<LocalCharacter> defs = _chars[decodedText[i]];
                            // Reads decodedText[i + 1] without a bounds check; a matching first
                            // byte as the last byte throws, the catch below returns an empty
                            // array, and Write then sends nothing for that row.
                            LocalCharacter ch = defs.Where( c => c.SecondByte == decodedText[i + 1]).FirstOrDefault();
                            if (ch != null)
                            {
                                isLocal = true;

                                // Skips the second byte of the pair, since the two UTF-8 bytes
                                // become one display code.
                                i++; // our text back is only one

                                // When the map was not loaded into the display
                                // (DefineLocalCharacters called with loadCharMap false), the
                                // fallback Substitution character is written instead of the custom
                                // slot.
                                if(ch.IsCharacterMapLoaded)
                                    bytes.Append(ch.CharMapIndex);
                                else
                                    bytes.Append((byte)ch.Substitution);

                            }
                        }
                        else if (decodedText[i] == '|') // See Bug #00484
                        {
                            bytes.Append(CharacterDelimiter);
                            isLocal = true;
                        }

                        if (!isLocal)
                            bytes.Append(decodedText[i]);
                    }

                    return bytes.GetData();
                    #endregion
                }
                else if (cultureName == "el-GR")
                {
                    #region Greek Character Decoding

                    // Sized by byte count, since other multibyte characters are copied byte by
                    // byte, and cut to the codes written but not below the character count: every
                    // mapped letter yields one output code, and skipped illegal codes leave
                    // trailing zero bytes rather than shortening the array.
                    byte[] retCodes = new byte[decodedText.Length];

                    int j = 0;
                    for (int i = 0; i < decodedText.Length; i++)
                    {
                        if (decodedText[i] == 206)
                        {
                            i++;
                            if (i >= decodedText.Length)
                                continue;

                            // Example: UTF-8 206 145 gives code 0, mapped through _greekCodes[0];
                            // second bytes below 145 or above 169 fall outside the 25-entry table
                            // and are dropped.
                            int code = decodedText[i] - 145;
                            if (code < 0 || code > 24)
                            {
                                _log.Error("Skipping an illegal greek character code: 206 + " + code);
                                continue;
                            }

                            byte translatedCode = _greekCodes[code];
                            retCodes[j] = translatedCode;

                            j++;

                        }
                        else
                        {
                            retCodes[j] = decodedText[i];
                            j++;
                        }

                    }

                    Array.Resize(ref retCodes, Math.Max(j, utf8Text.Length));
                    return retCodes;

                    #endregion
                }
                else if (cultureName.StartsWith("it")) // Italian
                {
                    #region Italian Character Decoding
                    byte[] retCodes = new byte[decodedText.Length];

                    int j = 0;
                    for (int i = 0; i < decodedText.Length; i++)
                    {
                        // 195 is the UTF-8 lead byte shared by these accented Latin letters; the
                        // following byte selects the letter and the pair collapses to one display
                        // code.
                        if (decodedText[i] == 195)
                        {
                            i++;
                            if (i >= decodedText.Length)
                                continue;

                            byte translatedCode = 0;

                            switch (decodedText[i])
                            {
                                case 136:
                                    translatedCode = 144;
                                    break;
                                case 160:
                                    translatedCode = 133;
                                    break;
                                case 168:
                                    translatedCode = 138;
                                    break;
                                case 169:
                                    translatedCode = 130;
                                    break;
                                case 172:
                                    translatedCode = 141;
                                    break;
                                case 178:
                                    translatedCode = 149;
                                    break;
                                case 185:
                                    translatedCode = 151;
                                    break;
                                default:
                                    translatedCode = 0;
                                    break;
                            }

                            // Zero doubles as "no mapping", so an unmapped pair is logged and
                            // dropped entirely.
                            if (translatedCode == 0)
                            {
                                _log.Error("Skipping an illegal italian character code: 195 + " + decodedText[i]);
                                continue;
                            }

                            retCodes[j] = translatedCode;

                            j++;

                        }
                        else
                        {
                            retCodes[j] = decodedText[i];
                            j++;
                        }

                    }

                    Array.Resize(ref retCodes, Math.Max(j, utf8Text.Length));
                    return retCodes;

                    #endregion
                }
                else if (cultureName.StartsWith("de")) // German character decoding
                {
                    #region German Character Decoding
                    byte[] retCodes = new byte[decodedText.Length];

                    int j = 0;
                    for (int i = 0; i < decodedText.Length; i++)
                    {
                        if (decodedText[i] == 195)
                        {
                            i++;
                            if (i >= decodedText.Length)
                                continue;

                            byte translatedCode = 0;

                            switch (decodedText[i])
                            {
                                case 132:
                                    translatedCode = 142;
                                    break;
                                case 150:
                                    translatedCode = 153;
                                    break;
                                case 156:
                                    translatedCode = 154;
                                    break;
                                case 164:
                                    translatedCode = 132;
                                    break;
                                case 182:
                                    translatedCode = 148;
                                    break;
                                case 188:
                                    translatedCode = 129;
                                    break;
                                case 159:
                                    translatedCode = 224;
                                    break;
                                default:
                                    translatedCode = 0;
                                    break;
                            }

                            if (translatedCode == 0)
                            {
                                _log.Error("Skipping an illegal german character code: 195 + " + decodedText[i]);
                                continue;
                            }

                            retCodes[j] = translatedCode;

                            j++;

                        }
                        else
                        {
                            retCodes[j] = decodedText[i];
                            j++;
                        }

                    }

                    Array.Resize(ref retCodes, Math.Max(j, utf8Text.Length));
                    return retCodes;

                    #endregion
               }
                else if(cultureName == "hu-HU") // Hungarian character decoding
                {
    #region Hungarian Character Decoding

                    byte[] retCodes = new byte[decodedText.Length];

                    int j = 0;
                    for (int i = 0; i < decodedText.Length; i++)
                    {
                        if (decodedText[i] == 195)
                        {
                            //if diakritikus is : prefixed
                            i++;
                            // A lead byte at the very end of the text is dropped without output.
                            if (i >= decodedText.Length)
                                continue;

                            byte translatedCode = 0;

                            switch (decodedText[i])
                            {
                                case 161: //á
                                    translatedCode = 160;
                                break;
                                case 169: //é
                                    translatedCode = 130;
                                break;
                                case 173: //í
                                    translatedCode = 161;
                                break;
                                case 129: //Á
                                    translatedCode = 65;
                                break;
                                case 137: //É
                                    translatedCode = 144;
                                break;
                                case 141: //Í
                                    translatedCode = 73;
                                break;
                                case 147: //Ó
                                    translatedCode = 79;
                                break;
                                case 150: //Ö
                                    translatedCode = 153;
                                    break;
                                case 154: //Ú
                                    translatedCode = 85;
                                    break;
                                case 156: //Ü
                                    translatedCode = 154;
                                    break;
                                case 179://ó
                                    translatedCode = 162;
                                    break;
                                case 182://ö
                                    translatedCode = 148;
                                    break;
                                case 186://ú
                                    translatedCode = 163;
                                    break;
                                case 188://ü
                                    translatedCode = 129;
                                    break;
                                default:
                                    translatedCode = 0;
                                    break;
                            }

                            if (translatedCode == 0)
                            {
                                _log.Error("Skipping an illegal hungarian character code: 195 + " + decodedText[i]);
                                continue;
                            }

                            retCodes[j] = translatedCode;

                            j++;
                        }
                        else if (decodedText[i] == 197)
                        {
                            //if diakritikus is : prefixed
                            i++;
                            if (i >= decodedText.Length)
                                continue;

                            byte translatedCode = 0;

                            switch (decodedText[i])
                            {
                                case 145: //ő
                                    translatedCode = 148;
                                    break;
                                case 177: //ű
                                    translatedCode = 129;
                                    break;
                                case 144: //Ő
                                    translatedCode = 153;
                                    break;
                                case 176: //Ű
                                    translatedCode = 154;
                                    break;
                                default:
                                    translatedCode = 0;
                                    break;
                            }

                            if (translatedCode == 0)
                            {
                                _log.Error("Skipping an illegal hungarian character code: 197 + " + decodedText[i]);
                                continue;
                            }

                            retCodes[j] = translatedCode;

                            j++;
                        }
                        else
                        {
                            retCodes[j] = decodedText[i];
                            j++;
                        }

                    }

                    Array.Resize(ref retCodes, Math.Max(j, utf8Text.Length));
                    return retCodes;

                    #endregion
                }
                else
                    return decodedText; // if no special culture requirement
            }
            catch (Exception ex)
            {
                _log.ErrorException("Could not TranslateToLcdCodes: " + utf8Text, ex);
                return (new byte[] { });
            }
        }

        /// <summary>
        /// Helper class for building bigger byte arrays (needs fixed size)
        /// </summary>
        private class ByteArray
        {
            byte[] _data = null;
            int _usedUp = 0;

            public ByteArray(int length)
            {
                _data = new byte[length];
            }

            public ByteArray Append(byte[] moreData)
            {
                if (_usedUp + moreData.Length <= _data.Length)
                {
                    Array.Copy(moreData, 0, _data, _usedUp, moreData.Length);
                    _usedUp += moreData.Length;
                }
                else
                    throw new OverflowException("Tried appending more data than ByteArray can hold");

                return this;
            }

            public ByteArray Append(byte newByte)
            {
                if (_usedUp + 1 <= _data.Length)
                {
                    _data[_usedUp] = newByte;
                    _usedUp++;
                }
                else
                    throw new OverflowException("Tried appending more data than ByteArray can hold");

                return this;
            }

            public byte[] GetData()
            {
                byte[] cropped = new byte[_usedUp];
                Array.Copy(_data, 0, cropped, 0, _usedUp);
                return cropped;
            }
        }
        #endregion

        #region Text Utilities

        /// <summary>
        /// Transforms any text string of any length into a 80 character smart-wordwrapped 
        /// string, ready to be printed on the 4x20 LCD screen
        /// </summary>
        /// <param name="original"></param>
        /// <returns></returns>
        private static string BreakUpText(string original)
        {

            try
            {
                string[] words = original.Split(' ');
                string partialLine = "";

                string brokenText = "";

                int iWord = 0;
                while (iWord < words.Length)
                {
                    // A word longer than 20 chars fills its own row with its first 20 chars; the
                    // rest starts the next line unpadded.
                    if (words[iWord].Length > Const.LcdColumns)
                        // insert its 20 characters are start a small gap for the word
                    {
                        // a pending line goes out first, centered as below
                        if (partialLine.Length > 0)
                            brokenText += partialLine.PadLeft(partialLine.Length + (Const.LcdColumns - partialLine.Length) / 2, ' ').PadRight(Const.LcdColumns, ' ');

                        brokenText = brokenText + words[iWord].Substring(0, Const.LcdColumns);
                        partialLine = words[iWord].Substring(Const.LcdColumns);

                    }
                    else
                    {
                        int nextLineLength;

                        // test how would the next line look like in case we'd add this word
                        if (partialLine.Length == 0)
                            nextLineLength = words[iWord].Length;
                        else
                            nextLineLength = partialLine.Length + 1 + words[iWord].Length;

                        // a display line, could be too big
                        if (nextLineLength > Const.LcdColumns)
                        {
                            // if so - send the line to the output and center it

                            int freeChars = Const.LcdColumns - partialLine.Length;

                            // Centers the line: e.g. a 14-char line gets 3 spaces left and 3
                            // right.
                            int leftPadding = freeChars / 2;



                            partialLine = partialLine.PadLeft(partialLine.Length + leftPadding, ' ');
                            partialLine = partialLine.PadRight(Const.LcdColumns, ' ');

                            brokenText += partialLine;

                            partialLine = "";
                        }

                        // if is is the first word on the line, insert it without space padding
                        // else check if the next word would still fit in this line
                        if (partialLine.Length == 0)
                            partialLine = words[iWord];
                        else
                            //just place the word in to the earlier text if it fits, 
                            //if not, the loop will close it up later
                            partialLine = partialLine + " " + words[iWord];
                    }

                    iWord++;
                }

                // if there is something left in the partialLine var, insert it into  the text 
                //in the same manner as above
                if (partialLine != "")
                {

                    int freeChars = Const.LcdColumns - partialLine.Length;
                    int leftPadding = freeChars / 2;

                    partialLine = partialLine.PadLeft(partialLine.Length + leftPadding, ' ');
                    partialLine = partialLine.PadRight(Const.LcdColumns, ' ');

                    brokenText += partialLine;
                }

                return brokenText;
            }
            finally
            {
            }
        }

        #endregion

        public static void DisposeResources()
        {
            try
            {
                // Set first so LcdDisplay access throws and timer ticks return during teardown.
                _isDisposed = true;
                if (_lcdProvider != null)
                {
                    _log.Debug("Disposing LcdHelper");
                    // Timers are disposed only when the display was ever created.
                    if (_halfScreenTimer != null)
                        _halfScreenTimer.Dispose();

                    if (_reinitializationTimer != null)
                        _reinitializationTimer.Dispose();

                    _lcd = null;
                    _lcdProvider = null;
                }
            }
            finally
            {
            }
        }
        private static bool _isDisposed = false;
    }
}
