using System;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Common.BE;
using Zenvibex.ObraNia.ChargingStation.Common.Dal;

namespace ChargingStation.Tests
{
    /// <summary>
    /// A socket's schedule manager as a charging spot holds it (GetManager, ScheduleChanged) and the station feeds it
    /// (Add, as SetLoadProfile does); each test uses sockets of its own.
    /// </summary>
    public class DsmScheduleTests
    {
        public DsmScheduleTests()
        {
            Flash.Prepare();
        }

        private static DsmSchedule Schedule(int id, string socket, DsmScheduleTypeEnum type, DateTime start, int slotMinutes)
        {
            return new DsmSchedule { Id = id, ChSocCode = socket, ScheduleType = type, ScheduleStart = start, TimeSlotLength = slotMinutes, Power = new float[] { 3.7f } };
        }

        /// <summary>The socket's manager, made from its file as it stands, counting its changes in changes[index].</summary>
        private static DsmScheduleManager Watch(string socket, int[] changes, int index)
        {
            DsmScheduleManager manager = DsmScheduleManager.GetManager(socket);
            manager.ScheduleChanged += (s, e) => Interlocked.Increment(ref changes[index]);
            return manager;
        }

        [Fact]
        public void AScheduleAMonthAheadIsNotSignalledBeforeItStarts()
        {
            DateTime monthAhead = DateTime.Now.AddDays(30);
            int[] changes = new int[2];
            File.Delete(Flash.Root + "DsmSchedule_91.xml");
            Watch("91", changes, 0);
            DsmScheduleManager.Add(new[] { Schedule(1, "91", DsmScheduleTypeEnum.Cyclic, monthAhead, 60) });
            // the same schedule read from the socket's file at the next start
            using (StreamWriter w = File.CreateText(Flash.Root + "DsmSchedule_92.xml"))
                new XmlSerializer(typeof(SocketDsmSchedule)).Serialize(w, new SocketDsmSchedule { ChSocCode = "92", Cyclic = { Schedule(1, "92", DsmScheduleTypeEnum.Cyclic, monthAhead, 60) } });
            Watch("92", changes, 1);
            Thread.Sleep(500);
            Assert.Equal(new[] { 1, 0 }, changes);
        }

        [Fact]
        public void AnEndedOneTimeScheduleNeitherStopsTheNextChangeNorDropsTheScheduleInForce()
        {
            int[] changes = new int[3];
            foreach (string socket in new[] { "93", "94", "95" })
                File.Delete(Flash.Root + "DsmSchedule_" + socket + ".xml");
            Watch("93", changes, 0);
            Watch("94", changes, 1);
            DsmScheduleManager longOneTime = Watch("95", changes, 2);

            // none in force: the next one-time start
            DateTime now = DateTime.Now;
            DsmScheduleManager.Add(new[] { Schedule(1, "93", DsmScheduleTypeEnum.OneTime, now.AddHours(-2), 60), Schedule(2, "93", DsmScheduleTypeEnum.OneTime, now.AddSeconds(3), 60) });
            // a cyclic one in force: the next cyclic start
            now = DateTime.Now;
            DsmScheduleManager.Add(new[] { Schedule(1, "94", DsmScheduleTypeEnum.Cyclic, now.AddDays(-1), 60),
                Schedule(2, "94", DsmScheduleTypeEnum.OneTime, now.AddHours(-2), 60), Schedule(3, "94", DsmScheduleTypeEnum.Cyclic, now.AddSeconds(3), 60) });
            // a long one-time one in force, then a shorter one sent that started and ended within it: the long one's end
            now = DateTime.Now;
            DsmScheduleManager.Add(new[] { Schedule(1, "95", DsmScheduleTypeEnum.OneTime, now.AddSeconds(3).AddHours(-1), 60) });
            DsmScheduleManager.Add(new[] { Schedule(2, "95", DsmScheduleTypeEnum.OneTime, now.AddMinutes(-30), 15) });
            DsmSchedule inForce = longOneTime.GetActiveSchedule(DateTime.Now);
            Assert.Equal(1, inForce == null ? 0 : inForce.Id);

            Func<bool> signalled = () => changes[0] > 1 && changes[1] > 1 && changes[2] > 2;
            for (int i = 0; i < 100 && !signalled(); i++)
                Thread.Sleep(100);
            Assert.True(signalled(), "changes: " + string.Join(", ", changes));
        }
    }
}
