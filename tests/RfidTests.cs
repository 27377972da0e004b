/*
 * Checks the shared RfidReader singleton against cards and frames sent through DeviceLine. Each
 * test subscribes a handler that stores what was raised and sets a ManualResetEvent, starts
 * listening under the name 'test', and in finally unsubscribes and stops listening under that same
 * name. A broken frame puts the reader into an error state that refuses StartListening until
 * CleanError is called.
 */
using System;
using System.Threading;
using Xunit;
using Zenvibex.ObraNia.ChargingStation.Peripherals.Rfid;

namespace ChargingStation.Tests
{
    /// <summary>The RFID reader against the card reader of the device stand-in (COM2).</summary>
    public class RfidTests
    {
        public RfidTests()
        {
            Flash.Prepare();
        }

        [Fact]
        public void CardHeldToTheReaderIsSwipedWithItsNumber()
        {
            RfidReader reader = RfidReader.Instance;
            string card = null;
            ManualResetEvent swiped = new ManualResetEvent(false);
            // The card is stored before the event is set, so it is filled in by the time WaitOne
            // returns true.
            EventHandler<CardSwipedArgs> handler = (sender, e) => { card = e.CardIdentifier; swiped.Set(); };
            reader.CardSwiped += handler;
            try
            {
                Assert.True(reader.StartListening("test"));
                DeviceLine.Send("card 04A21B7C");
                // Waits up to 5 s for the swipe to be raised.
                Assert.True(swiped.WaitOne(5000));
                // ChStatSettings' default card type PolniSi
                Assert.Equal("04-A2-1B-7C", card);
            }
            finally
            {
                reader.CardSwiped -= handler;
                reader.StopListening("test");
            }
        }

        [Fact]
        public void BrokenFrameRaisesRfidFrameException()
        {
            RfidReader reader = RfidReader.Instance;
            Exception error = null;
            ManualResetEvent failed = new ManualResetEvent(false);
            EventHandler<ErrorEventArgs> handler = (sender, e) => { error = e.Exception; failed.Set(); };
            reader.ErrorOccurred += handler;
            try
            {
                Assert.True(reader.StartListening("test"));
                DeviceLine.Send("badframe");
                Assert.True(failed.WaitOne(5000));
                Assert.IsType<RfidFrameException>(error);
                // While the error stands, the reader refuses to start listening under any name.
                Assert.False(reader.StartListening("before the error is cleaned"));
                reader.CleanError();
                // After CleanError the same call succeeds.
                Assert.True(reader.StartListening("after the error is cleaned"));
            }
            finally
            {
                reader.ErrorOccurred -= handler;
                reader.StopListening("test");
                // Clears the error again so a failure above cannot leave the shared reader
                // refusing later tests.
                reader.CleanError();
            }
        }
    }
}
