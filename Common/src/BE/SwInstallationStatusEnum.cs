/*
 * Steps and outcomes of a software download and installation, numbered 0 to 11 with NotDownloading
 * as the default. The numbers are explicit, so adding a step does not shift existing ones.
 */
namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public enum SwInstallationStatusEnum
    {
        NotDownloading = 0,
        Downloading = 1,
        DownloadError = 2,
        FileError = 3,
        Unzipping = 4,
        PreparationComplete = 5,
        InstallationSuccessful = 6,
        InstallationPartiallySuccessful = 7,
        InstallationFailed = 8,
        NoSoftwareToInstall = 9,
        SoftwareInstallationStarted = 10,
        NotifiedParentAndReadyForInstallation = 11
    };
}
