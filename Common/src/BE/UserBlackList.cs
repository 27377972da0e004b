/*
 * Holds a process-wide blacklist of identifications, each a type plus an ID string. The list is
 * loaded from an XML file on flash storage on first use and rewritten in full after every change.
 * Current creates the single instance lazily, and its constructor reads the file. IsBlacklisted,
 * Add and Remove work under an instance lock, while loading and saving use the static lock, so a
 * change takes the instance lock first and then the static one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;
using System.IO;
using System.Xml.Serialization;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    internal class UserBlackList
    {
        private static ZenvibexLogger _log = ZenvibexLogger.GetLogger();
        
        private List<Identification> _blackList = new List<Identification>();
        
        private static object _lockCurrent = new object();
        
        private object _lockBlackList = new object();

        private static UserBlackList _current = null;

        /// <summary>
        /// Double-checked creation, so the constructor's file read runs only once, under the static
        /// lock.
        /// </summary>
        public static UserBlackList Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lockCurrent)
                    {
                        if (_current == null)
                            _current = new UserBlackList();
                    }
                }
                return _current;
            }
        }

        private UserBlackList()
        {
            _blackList = LoadUserBlackList();
        }

        /// <summary>
        /// A missing file gives an empty list without logging. A read or parse failure is logged
        /// and also gives an empty list, so a damaged file starts the blacklist empty.
        /// </summary>
        private static List<Identification> LoadUserBlackList()
        {
            lock (_lockCurrent)
            {
                if (!File.Exists(@"NANDFlash\Zenvibex\UserBlackList.xml"))
                    return new List<Identification>();

                FileStream fs = null;
                List<Identification> list = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Identification>));
                    fs = File.OpenRead(@"NANDFlash\Zenvibex\UserBlackList.xml");
                    list = serializer.Deserialize(fs) as List<Identification>;
                }
                catch (System.Exception e)
                {
                    _log.ErrorException("", e);
                    list = new List<Identification>();
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }
                return list;
            }
        }
        

        /// <summary>
        /// Rewrites the whole file from the in-memory list, so after a successful write the file
        /// matches the list at the last change. It also makes this instance the current one.
        /// Failures are logged and not thrown, and the in-memory change is kept even then.
        /// </summary>
        public void WriteToFile(ZenvibexLogger log)
        {
            lock (_lockCurrent)
            {
                _current = this;

                StreamWriter sw = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(List<Identification>));
                    sw = System.IO.File.CreateText(@"NANDFlash\Zenvibex\UserBlackList.xml");
                    serializer.Serialize(sw, _blackList);
                    sw.Flush();
                }
                catch (System.Exception e)
                {
                    log.ErrorException("", e);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }

        /// <summary>
        /// Matches only when both the type and the ID are equal. String equality here is ordinal
        /// and case-sensitive, so an ID that differs only in letter case does not match.
        /// </summary>
        public bool IsBlacklisted(IdentificationType identificationType, string ID)
        {
            lock (_lockBlackList)
            {
                Identification identification = _blackList.Where(ident => ident.IdentificationType == identificationType && ident.ID == ID).FirstOrDefault();
                
                if (identification == null)
                    return false;

                return true;
            }
        }

        /// <summary>
        /// A null or empty ID throws before any lock is taken. An entry that is already present is
        /// ignored with no write and no log, so adding the same entry twice stores it once.
        /// </summary>
        public void Add(IdentificationType identificationType, string ID)
        {
            if (string.IsNullOrEmpty(ID))
                throw new ArgumentException("ID cannot be null or empty string");
            
            lock (_lockBlackList)
            {
                Identification identification = _blackList.Where(ident => ident.IdentificationType == identificationType && ident.ID == ID).FirstOrDefault();
                
                if (identification == null)
                {
                    _blackList.Add(new Identification() { IdentificationType = identificationType, ID = ID });
                    WriteToFile(_log);
                    _log.Warn("BlackList: added {0} number: {1}", identificationType.ToString(), ID);
                }
            }
        }

        /// <summary>
        /// Removes only the first matching entry, saves, logs and returns. When nothing matches,
        /// the file is not rewritten and nothing is logged.
        /// </summary>
        public void Remove(IdentificationType identificationType, string ID)
        {
            //NOTE: RemoveAll generates error in compiler for mono
            lock (_lockBlackList)
            {
                for (int i = 0; i < _blackList.Count; i++)
                {
                    if( _blackList[i].IdentificationType == identificationType && _blackList[i].ID == ID)
                    {
                        _blackList.RemoveAt(i);
                        WriteToFile(_log);
                        _log.Warn("BlackList: removed {0} number: {1}", identificationType.ToString(), ID);
                        return;
                    }
                }
            }
        }
    }
}
