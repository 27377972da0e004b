/*
 * Builds the list of pending software installations from a text file whose lines read
 * target|version|path. ReadFromFile maps each line's target keyword to an installation target,
 * resolves the path under the package folder and marks the entry ready or failed depending on
 * whether that file or folder exists. Bad lines are logged and skipped one at a time, so a single
 * malformed line does not stop the rest from loading.
 */
using System;
using System.Collections.Generic;
using IO = System.IO;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class InstallationDetails
    {
        public InstallationTargetEnum Target;
        public string Path;
        public string NewVersion;
        public SwInstallationStatusEnum Status;
        public string ErrorMessage;

        /// <summary>
        /// Returns an empty list when the file is missing, and whatever was parsed so far if
        /// reading fails part way; it never returns null.
        /// </summary>
        public static List<InstallationDetails> ReadFromFile(string path)
        {
            IO.StreamReader sr = null;

            List<InstallationDetails> details = new List<InstallationDetails>();
            try
            {
                //Open the file for reading
                if (!IO.File.Exists(path))
                {
                    _log.Error("Cannot load InstallationDetails. File " + path + " doesn't exist");
                    return details;
                }

                sr = IO.File.OpenText(path);
                string line = null;
                _log.Info("InstallationDetails from file " + path);
                while ((line = sr.ReadLine()) != null)
                {
                    _log.Info(line);
                    try
                    {
                        // Fields beyond the third are ignored, and the fields are used as read,
                        // without trimming.
                        var tokens = line.Split(new char[] { '|' });
                        //do sanity check
                        if (tokens.Length < 3)
                        {
                            // For example "IEC|2.1" gives two tokens and is dropped here rather
                            // than failing when the path is indexed.
                            _log.Warn("Discarding invalid InstallationDetails line: " + line);
                            continue;
                        }

                        _log.Debug("Read line: " + line);
                        InstallationDetails newDetails = new InstallationDetails();
                        // Upper-casing makes the keyword case-insensitive, so "iec" and "Iec" both
                        // select the IEC target.
                        switch (tokens[0].ToUpper())
                        {
                            case "OPERATIONS":
                                newDetails.Target = InstallationTargetEnum.Operations;
                                break;
                            case "IEC":
                                newDetails.Target = InstallationTargetEnum.IEC;
                                break;
                            case "LIGHTS":
                                newDetails.Target = InstallationTargetEnum.LightDriver;
                                break;
                            case "METER1":
                                newDetails.Target = InstallationTargetEnum.Meter1;
                                break;
                            case "METER2":
                                newDetails.Target = InstallationTargetEnum.Meter2;
                                break;
                            case "IO":
                                newDetails.Target = InstallationTargetEnum.IoController;
                                break;
                            case "CFGUPDATE":
                                newDetails.Target = InstallationTargetEnum.CfgUpdate;
                                break;
                            // The line is skipped, so its file is not installed as another target.
                            default:
                                _log.Error("Unsupported installation target: " + tokens[0]);
                                continue;
                        }
                        newDetails.NewVersion = tokens[1];
                        var auxPath = tokens[2];
                        // Relative paths resolve under the package folder. Example:
                        // "IEC|2.1|iec.bin" gives NANDFlash\Zenvibex\NovaInstalacija\iec.bin. A
                        // rooted path replaces the folder.
                        newDetails.Path = IO.Path.Combine("NANDFlash\\Zenvibex\\NovaInstalacija\\", auxPath);
                        // A folder counts as prepared too, so a target can point at a directory of
                        // files instead of a single image.
                        if (IO.File.Exists(newDetails.Path))
                            newDetails.Status = SwInstallationStatusEnum.PreparationComplete;
                        else if (IO.Directory.Exists(newDetails.Path))
                            newDetails.Status = SwInstallationStatusEnum.PreparationComplete;
                        else
                        {
                            // The failed entry is still added, so callers see it and its message
                            // rather than losing it silently.
                            newDetails.Status = SwInstallationStatusEnum.FileError;
                            newDetails.ErrorMessage = "Path " + newDetails.Path + " doesn't exist";
                        }
                        details.Add(newDetails);
                    }
                    catch (Exception ex)
                    {
                        _log.ErrorException("", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                _log.ErrorException("", ex);
            }
            finally
            {
                // Runs whether parsing succeeded, failed or returned early, so the reader is
                // released on every path that opened it.
                if (sr != null)
                    sr.Close();
            }

            return details;
        }

        static Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger _log = Zenvibex.ObraNia.ChargingStation.Common.Dal.ZenvibexLogger.GetLogger();
    }
}
