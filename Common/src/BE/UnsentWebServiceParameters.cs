/*
 * Keeps a process-wide list of web service parameter sets that have not been sent yet, and stores
 * it as XML on flash storage. Current loads the list from the file on first access and falls back
 * to an empty list if reading fails. AddToList caps the list by dropping the oldest entries, and
 * WriteToFile saves whatever Current holds. The static lock guards both loading and saving.
 */
using System;
using System.Collections.Generic;
 
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using System.IO;
using System.Xml.Serialization;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace Zenvibex.ObraNia.ChargingStation.Common.BE
{
    public class UnsentWebServiceParameters
    {
        private List<WebServiceParameters> _list;
        /// <summary>
        /// Public read-write so XmlSerializer can fill and write the list; the oldest entries sit
        /// at index 0.
        /// </summary>
        public List<WebServiceParameters> List
        {
            get { return _list; }
            set { _list = value; }
        }

        public UnsentWebServiceParameters()
        {
            List = new List<WebServiceParameters>();
        }

        private static object _lockCurrent = new object();
        private static UnsentWebServiceParameters _current = null;

        /// <summary>
        /// Double-checked lazy load: the outer check skips locking once the list is loaded, and the
        /// inner check stops two threads from both reading the file.
        /// </summary>
        public static UnsentWebServiceParameters Current
        {
            get
            {
                if (_current == null)
                {
                    lock (_lockCurrent)
                    {
                        if (_current == null)
                            _current = GetUnsentWebServiceParameters();
                    }
                }
                return _current;
            }
        }

        public void AddToList(WebServiceParameters p)
        {
            int maxCount = ChStatSettings.Current.MaxUnsentWebServiceMessages;
            // Leaves room for the new item. Example: max 100 and 100 queued removes the oldest
            // one, ending at 100. A max of 0 or less keeps only the new item.
            int toRemove = List.Count >= maxCount ? Math.Min(List.Count, List.Count - (maxCount-1)) : 0;
            // This also trims a list that grew past a lowered limit: with max 100 and 120 queued,
            // it removes 21, leaving 99 before the add.
            if(toRemove > 0)
                List.RemoveRange(0, toRemove);
            List.Add(p);
        }

        /// <summary>
        /// Any failure, such as a missing or malformed file, yields an empty instance without
        /// logging. Taking the lock again here is allowed because Current already holds it and
        /// Monitor locks are reentrant.
        /// </summary>
        private static UnsentWebServiceParameters GetUnsentWebServiceParameters()
        {
            lock (_lockCurrent)
            {
                FileStream fs = null;
                UnsentWebServiceParameters p = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UnsentWebServiceParameters));
                    fs = System.IO.File.OpenRead(@"NANDFlash\Zenvibex\UnsentWebServiceParameters.xml");
                    p = serializer.Deserialize(fs) as UnsentWebServiceParameters;
                }
                catch
                {
                    p = new UnsentWebServiceParameters();
                }
                finally
                {
                    if (fs != null)
                        fs.Close();
                }

                return p;
            }
        }

        /// <summary>
        /// Writes the shared instance, not a caller's object, so changes must go through Current to
        /// be saved. Failures are logged only when a logger is given, and are never thrown.
        /// </summary>
        public static void WriteToFile(ZenvibexLogger log)
        {
            lock (_lockCurrent)
            {
                StreamWriter sw = null;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(UnsentWebServiceParameters));
                    sw = System.IO.File.CreateText(@"NANDFlash\Zenvibex\UnsentWebServiceParameters.xml");

                    serializer.Serialize(sw, _current);
                    sw.Flush();
                }
                catch (System.Exception e)
                {
                    if (log != null)
                        log.ErrorException("", e);
                }
                finally
                {
                    if (sw != null)
                        sw.Close();
                }
            }
        }
    }
}
