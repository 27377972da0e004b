using System;
using System.IO;
using System.Linq;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using Zenvibex.ObraNia.ChargingStation.Common.Network;
using Zenvibex.ObraNia.ChargingStation.Common.Resources;
using Zenvibex.ObraNia.ChargingStation.Common.Test;
using Zenvibex.WinCE.Lcd;

namespace ChargingStation.Tests
{
    public class CommonTests
    {
        public CommonTests()
        {
            Flash.Prepare();
        }

        [Fact]
        public void BlackListSelfTestPasses()
        {
            Assert.True(TestUserBlackList.Test());
        }

        [Fact]
        public void SettingsWrittenToFileAreReadBack()
        {
            ChStatSettings settings = (ChStatSettings)ChStatSettings.Current.Clone();
            settings.MaxCurrentForStation = 27;
            Assert.True(settings.WriteToFile(ZenvibexLogger.GetLogger()));
            ChStatSettings.ReloadCurrent();
            Assert.Equal(27, ChStatSettings.Current.MaxCurrentForStation);
            Assert.Equal(settings.StationCode, ChStatSettings.Current.StationCode);

            // a settings file without the certificate check option keeps the default checks
            string file = Flash.Root + "ChargingStationSettings.xml";
            File.WriteAllLines(file, File.ReadAllLines(file).Where(l => !l.Contains("MonitoringWSCertificateCheck")));
            ChStatSettings.ReloadCurrent();
            Assert.Equal(CertificateCheckEnum.NetFrameworkDefault, ChStatSettings.Current.MonitoringWSCertificateCheck);
        }

        [Fact]
        public void LanguageFileIsWrittenAndReadBack()
        {
            LanguageRes.Create_en_GB();
            LanguageRes language = LanguageRes.GetLanguage("en-GB");
            Assert.Equal("en-GB", language.CultureName);
            Assert.Equal("Please wait...", language.FullLcd_PleaseWait);
        }

        [Fact]
        public void FullScreenTextReachesTheLcdInDisplayOrder()
        {
            LanguageRes.Create_en_GB();
            string written = null;
            LcdHelper.LcdWrittenHandler handler = (s, e) => written = e.FullScreenText;
            LcdHelper.LcdWrittenTo += handler;
            try
            {
                string[] rows = { "First-row-of-the-LCD", "Second-row-on-screen", "Third-row-on-screen.", "Fourth-row-on-screen" };
                LcdHelper.WriteFullScreen("en-GB", string.Join(" ", rows));
                Assert.Equal(string.Join(" ", rows), written);
                Assert.Equal(rows, LcdDisplay.Current.Lines);
            }
            finally
            {
                LcdHelper.LcdWrittenTo -= handler;
            }
        }

        [Fact]
        public void ConfiguredWelcomeScreenIsShownWhenTheDefaultCultureWasFirstLoadedByName()
        {
            LanguageRes.Create_en_GB();
            string culture = "en-IE", defaultCulture = LanguageRes.DefaultCulture, welcome = "Welcome".PadRight(80);
            File.Copy(Flash.Root + "LanguageRes/LanguageRes.en-GB.xml", Flash.Root + "LanguageRes/LanguageRes." + culture + (LanguageRes.UseSingleSocketConfiguration ? ".SS" : "") + ".xml", true);
            LanguageRes.DefaultCulture = culture;
            ChStatSettings.Current.WelcomeScreen = welcome;
            try
            {
                LanguageRes.GetLanguage(culture);
                Assert.Equal(welcome, LanguageRes.GetDefaultLanguage().FullLcd_WelcomeScreen);
            }
            finally
            {
                LanguageRes.DefaultCulture = defaultCulture;
                ChStatSettings.ReloadCurrent();
            }
        }

        [Fact]
        public void FullScreenTextOfTheInstallationCheckIsNotOverwrittenByTheHalfScreenTick()
        {
            LanguageRes.Create_en_GB();
            LcdHelper.GetLcdTextDelegate left = LcdHelper.LeftTextMethod, right = LcdHelper.RightTextMethod;
            LcdHelper.NewSoftwareInstallationCheckDelegate check = LcdHelper.NewSoftwareInstallationCheck;
            int checks = 0;
            LcdHelper.LeftTextMethod = LcdHelper.RightTextMethod = (out string text, out string culture) =>
            {
                text = "Socket 1 Charging 2,3kWh";
                culture = "en-GB";
                return ChSpotAvailabilityEnum.Charging;
            };
            LcdHelper.NewSoftwareInstallationCheck = () => { checks++; LcdHelper.WriteFullScreen("en-GB", "Please wait..."); };
            try
            {
                LcdHelper.TurnOnHalfScreenDisplay();
                typeof(LcdHelper).GetMethod("HalfScreenTimer_Tick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new object[] { null });
                Assert.True(checks > 0);
                Assert.Equal("   Please wait...   ", LcdDisplay.Current.Lines[1]);
            }
            finally
            {
                LcdHelper.LeftTextMethod = left;
                LcdHelper.RightTextMethod = right;
                LcdHelper.NewSoftwareInstallationCheck = check;
            }
        }

        [Fact]
        public void QueuedEventsSurviveAReloadFromTheFile()
        {
            string value = "survives " + Guid.NewGuid();
            EventQueue.Instance.QueueEvent(new ChargingStationEvent { ChSocCode = "A1", EventType = EventType.SystemDebugMessage, EventValue = value, TStamp = DateTime.Now });
            ChargingStationEvent loaded = null;
            for (int i = 0; i < 50 && loaded == null; i++)
            {
                Thread.Sleep(100);
                loaded = EventQueue.Instance.LoadEventsFromFile().FirstOrDefault(e => e.EventValue == value);
            }
            Assert.NotNull(loaded);
            Assert.Equal(EventType.SystemDebugMessage, loaded.EventType);
            Assert.Equal("A1", loaded.ChSocCode);
        }

        [Fact]
        public void ZipFileIsUnpackedWithItsFolders()
        {
            string zip = Path.GetFullPath("test-install.zip");
            using (ZipOutputStream zs = new ZipOutputStream(File.Create(zip)))
            {
                zs.PutNextEntry(new ZipEntry("operations/readme.txt"));
                byte[] data = System.Text.Encoding.ASCII.GetBytes("new version");
                zs.Write(data, 0, data.Length);
            }
            Assert.True(Downloader.ExtractZipFile(zip, "", "NANDFlash\\Zenvibex\\NovaInstalacija\\"));
            Assert.Equal("new version", File.ReadAllText(Flash.Root + "NovaInstalacija/operations/readme.txt"));
        }

        [Fact]
        public void InstallationLineWithAnUnsupportedTargetIsSkipped()
        {
            string file = Path.GetFullPath("test-InstallDetails.txt");
            File.WriteAllLines(file, new[] { "Bootloader|9.9|boot.bin", "Operations|2.3.5.0|version.txt" });
            InstallationDetails details = Assert.Single(InstallationDetails.ReadFromFile(file));
            Assert.Equal(InstallationTargetEnum.Operations, details.Target);
            Assert.Equal("2.3.5.0", details.NewVersion);
        }

        [Fact]
        public void UnsentCallIsQueuedWhenTheLimitIsZero()
        {
            int max = ChStatSettings.Current.MaxUnsentWebServiceMessages;
            ChStatSettings.Current.MaxUnsentWebServiceMessages = 0;
            try
            {
                UnsentWebServiceParameters unsent = new UnsentWebServiceParameters();
                unsent.AddToList(new OCPP1_6_HeartbeatParameters());
                OCPP1_6_HeartbeatParameters last = new OCPP1_6_HeartbeatParameters();
                unsent.AddToList(last);
                Assert.Same(last, Assert.Single(unsent.List));
            }
            finally
            {
                ChStatSettings.Current.MaxUnsentWebServiceMessages = max;
            }
        }
    }
}
