using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using DataManMoxa.DataStructure;
using DataManMoxa.Enumerations;
using DataManMoxa.EventArgs;
using DeviceStandIn;
using Xunit;

namespace DataManMoxa.Tests
{
    // Each test runs the device stand-in in-process on its own loopback address.
    public class MoxaDeviceTests : IDisposable
    {
        MoxaDevice device = new MoxaDevice(1);
        Adapter adapter;

        // Every Response and Event of the device, in order.
        BlockingCollection<(string kind, DeviceEventArgs e)> seen = new BlockingCollection<(string kind, DeviceEventArgs e)>();

        /// <summary>
        /// Handlers can be raised from other threads, such as the reconnect timer, so results go
        /// into a thread-safe collection.
        /// </summary>
        public MoxaDeviceTests()
        {
            device.Response += (id, e) => seen.Add(("Response", e));
            device.Event += (id, e) => seen.Add(("Event", e));
        }

        public void Dispose()
        {
            device.Disconnect();
            device.Dispose();
            // adapter is still null if a test fails before calling Start, as FailedConnect can.
            adapter?.Stop();
        }

        void Start(string ipAddress, params string[] modules)
        {
            adapter = new Adapter(ipAddress, 502, modules);
            adapter.Start();
        }

        // Connects to the stand-in and starts monitoring.
        void Monitor(string ipAddress)
        {
            device.Connect("NA-4010", ipAddress, 502, "admin", "", 1);
            // Connect reports its result as a CONNECT Response whose Data is a MOXA_RES_CODE.
            Assert.Equal(MOXA_RES_CODE.NOERR, Next("Response", REQ_COMMAND_CODE.CONNECT).Data);
            device.GetObject();
            // The GET_OBJECT response is expected to carry the same devInfo instance, not a copy.
            Assert.Same(device.devInfo, Next("Response", REQ_COMMAND_CODE.GET_OBJECT).Data);
        }

        // The next Response or Event with that command, passing over the others; fails after 15 s.
        DeviceEventArgs Next(string kind, REQ_COMMAND_CODE command)
        {
            (string kind, DeviceEventArgs e) item;
            // The 15 s limit applies to each TryTake, not to the whole wait. Items passed over are
            // consumed, so a later Next never sees them.
            while (seen.TryTake(out item, 15000))
            {
                if (item.kind == kind && item.e.Command == (uint)command)
                {
                    return item.e;
                }
            }
            throw new TimeoutException(kind + " " + command);
        }

        [Fact]
        public void ConnectReadsTheDeviceAndItsModules()
        {
            // By first hex digit these types are ALARM_IN, ALARM_OUT, OTHER and ALARM_OUT.
            Start("127.0.0.11", "1600", "2600", "3810", "2601");
            // Changed before Connect so that the page read during the connect returns non-default
            // values.
            adapter.Subnet = "255.255.0.0";
            adapter.Gateway = "127.0.0.254";
            adapter.MacAddress = "00-11-22-33-44-55";

            device.Connect("NA-4010", "127.0.0.11", 502, "admin", "", 1);

            Assert.Equal(MOXA_RES_CODE.NOERR, Next("Response", REQ_COMMAND_CODE.CONNECT).Data);
            MoxaInfo info = device.devInfo;
            Assert.Equal("NA-4010", info.ModelName);
            // The second output module, in slot 4, is number 2; the OTHER module in slot 3 is
            // number 1 of its kind.
            Assert.Equal(new[] { "ALARM_IN 1 1", "ALARM_OUT 1 2", "OTHER 1 3", "ALARM_OUT 2 4" },
                info.moduleList.Select(m => m.moduleType + " " + m.moduleNumber + " " + m.moduleSequence));
            Assert.Equal(("127.0.0.11", 502, "255.255.0.0", "127.0.0.254", "00-11-22-33-44-55"),
                (info.IpAddress, info.Port, info.Subnet, info.Gateway, info.MacAddress));
        }

        [Fact]
        public void FailedConnectNamesTheCauseAndAdminRetries()
        {
            // Nothing listens on this address yet, but a user other than admin is still expected
            // to give ERR_LOGIN_ID, so the user is checked before the network.
            device.Connect("NA-4010", "127.0.0.12", 502, "operator", "", 1);
            Assert.Equal(MOXA_RES_CODE.ERR_LOGIN_ID, Next("Response", REQ_COMMAND_CODE.CONNECT).Data);

            // admin passes the user check and then fails on the network.
            device.Connect("NA-4010", "127.0.0.12", 502, "admin", "", 1);
            Assert.Equal(MOXA_RES_CODE.ERR_NETWORK, Next("Response", REQ_COMMAND_CODE.CONNECT).Data);

            // The reconnect timer connects once the device is there.
            Start("127.0.0.12", "1600");
            // The later successful retry arrives as an Event, not a Response.
            Next("Event", REQ_COMMAND_CODE.CONNECT);
            Assert.Equal("NA-4010", device.devInfo.ModelName);
        }

        [Fact]
        public void AlarmInputsAreReportedOnEveryPoll()
        {
            // Slot 3 (1450) is the second ALARM_IN module, so its alarms carry Module 2.
            Start("127.0.0.13", "1600", "2600", "1450");
            Monitor("127.0.0.13");

            // 0x0005 sets bits 0 and 2 of slot 3's input word.
            adapter.inputWords[3] = 0x0005;

            // Both set bits are expected on each poll, channel 0 then 2, and again on the next
            // poll: 0, 2, 0, 2, 0, 2.
            var alarms = Enumerable.Range(0, 6).Select(i => (AlarmStatus)Next("Event", REQ_COMMAND_CODE.ALARM_STATUS).Data).ToList();
            Assert.All(alarms, a => Assert.Equal(2, a.Module));
            Assert.Equal(new[] { 0, 2, 0, 2, 0, 2 }, alarms.Select(a => a.Channel));
        }

        [Fact]
        public void AlarmOutControlSwitchesOneChannelAndReportsTheChangeOnce()
        {
            Start("127.0.0.14", "2600", "1600", "2600");
            // Starting outputs: slot 1 has channels 0 and 8 on, and slot 3 has channel 0 on.
            adapter.outputWords[1] = 0x0101;
            adapter.outputWords[3] = 0x0001;
            Monitor("127.0.0.14");

            // Output module 2 is slot 3, because slot 1 is output module 1. Turning channel 3 on
            // changes 0x0001 to 0x0009, and slot 1 must keep 0x0101.
            device.AlarmOutControl(new AlarmOutControl { Module = 2, Channel = 3, Action = true });
            Assert.Equal(MOXA_RES_CODE.NOERR, ((AlarmOutControl)Next("Response", REQ_COMMAND_CODE.ALARM_OUT_CONTROL).Data).ResCode);
            // Checked right after the Response, so the write is expected to be finished before the
            // Response is raised.
            Assert.Equal((0x0101u, 0x0009u), (adapter.outputWords[1], adapter.outputWords[3]));
            var change = (AlarmOutControl)Next("Event", REQ_COMMAND_CODE.ALARM_OUT_CONTROL).Data;
            Assert.Equal((2, 3, true), (change.Module, change.Channel, change.Action));

            // The next change reported is the switch off, not the same change again.
            device.AlarmOutControl(new AlarmOutControl { Module = 2, Channel = 3, Action = false });
            // Channel 3 off returns slot 3 to 0x0001.
            Assert.Equal((0x0101u, 0x0001u), (adapter.outputWords[1], adapter.outputWords[3]));
            change = (AlarmOutControl)Next("Event", REQ_COMMAND_CODE.ALARM_OUT_CONTROL).Data;
            Assert.Equal((2, 3, false), (change.Module, change.Channel, change.Action));
        }

        [Fact]
        public void LinkLossIsReportedAndTheDeviceReconnects()
        {
            Start("127.0.0.15", "1600");
            Monitor("127.0.0.15");

            adapter.Stop();
            // Stop closed the open connections, which is expected to raise a DISCONNECT event.
            Next("Event", REQ_COMMAND_CODE.DISCONNECT);

            // A try that reaches the device but not its page fails, and the next one connects.
            adapter.Listen(502);
            // Seven seconds of retries with only port 502 open must raise nothing.
            Thread.Sleep(7000);
            Assert.Empty(seen);
            // A listener may resume monitoring from within the CONNECT event.
            device.Event += (id, e) =>
            {
                // Here GetObject runs on the thread that raises the event; the example hands it to
                // Task.Run instead.
                if (e.Command == (uint)REQ_COMMAND_CODE.CONNECT)
                {
                    device.GetObject();
                }
            };
            adapter.Listen(80);
            Next("Event", REQ_COMMAND_CODE.CONNECT);
            // Bit 0 of slot 1 is expected as channel 0 once polling resumes.
            adapter.inputWords[1] = 0x0001;
            Assert.Equal(0, ((AlarmStatus)Next("Event", REQ_COMMAND_CODE.ALARM_STATUS).Data).Channel);
        }

        [Fact]
        public void DisconnectEndsMonitoring()
        {
            Start("127.0.0.16", "1600");
            Monitor("127.0.0.16");
            adapter.inputWords[1] = 0x0001;
            Next("Event", REQ_COMMAND_CODE.ALARM_STATUS);

            device.Disconnect();

            // Disconnect also ends the reconnect that a failed connect armed.
            adapter.Stop();
            // With the adapter stopped this connect fails; the Disconnect right after it must also
            // cancel the retry it armed.
            device.Connect("NA-4010", "127.0.0.16", 502, "admin", "", 1);
            device.Disconnect();
            // Restarted so that any surviving retry or poll would succeed and show up in seen.
            adapter.Start();
            // Drops the failed connect's Response and anything earlier, so that only later items
            // count.
            while (seen.TryTake(out _))
            {
            }
            // Bit 0 of slot 1 is still set, so any poll or reconnect still running would add an
            // item within this wait.
            Thread.Sleep(6000);
            Assert.Empty(seen);
        }
    }
}
