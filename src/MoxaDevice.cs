/*
 * Keeps one connection to an MXIO I/O unit and reports its state to listeners. Connect opens the
 * handle, SetDeviceInfo loads slot modules and network settings into devInfo, and the result goes
 * out through Response. GetObject hands devInfo to the listener and starts a poll thread that
 * raises Event for alarm inputs and changed alarm outputs. When the link is lost, the thread
 * raises DISCONNECT and arms a 5 s timer that reconnects, reloads devInfo and raises CONNECT.
 * Response and Event are invoked without null checks, so both need subscribers before Connect or
 * the poll thread runs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Diagnostics;
using MOXA_CSharp_MXIO;
using DataManMoxa.EventArgs;
using DataManMoxa.DataStructure;
using DataManMoxa.Enumerations;

namespace DataManMoxa
{
    public class MoxaDevice : IDisposable
    {
        /// <summary>
        /// Each module is read and written as 16 channels packed into bits 0 to 15 of one uint.
        /// </summary>
        public const int CHANNEL_COUNT = 16;

        public delegate void DeviceEventSink(int serverGroupID, DeviceEventArgs e);
        public event DeviceEventSink Event;
        public event DeviceEventSink Response;

        /// <summary>
        /// Passed as the first argument of every Event and Response, so listeners can tell
        /// connections apart.
        /// </summary>
        public int connectionID;
        /// <summary>
        /// A one-element array because MXEIO_Connect writes the handle into it. Element 0 is used
        /// by every later call and is overwritten on reconnect.
        /// </summary>
        public int[] hConnection = new int[1];

        public MoxaInfo devInfo;

        public Thread connectionSensorThread;
        /// <summary>
        /// The poll loop tests this only once per cycle, so clearing it stops the thread at its
        /// next check rather than at once.
        /// </summary>
        public bool bConnectionSensorThread;

        /// <summary>
        /// Null means no reconnect is armed; StartTimer creates a timer only while this is null.
        /// </summary>
        public Timer connectTimer;

        public string ipAddress;
        public int port;
        public string userID;
        public string password;

        public MoxaDevice(int CnxID)
        {
            connectionID = CnxID;
            devInfo = new MoxaInfo();

            bConnectionSensorThread = false;

            MXIO_CS.MXEIO_Init();
        }

        /// <summary>
        /// Clears the loop flag but neither waits for the thread nor closes the handle; Disconnect
        /// does both.
        /// </summary>
        public void Dispose()
        {
        	EndTimer();
            EndThread();
        }

        /// <summary>
        /// Each call creates and starts a new thread, and GetObject calls it every time it runs.
        /// </summary>
        public void StartThread()
        {
            bConnectionSensorThread = true;

            ThreadStart startThread = new ThreadStart(Thread_ConnectionSensorChecker);

            connectionSensorThread = new Thread(startThread);
            connectionSensorThread.Name = "SensorChecker";
            connectionSensorThread.Start();
        }

        public void EndThread()
        {
            bConnectionSensorThread = false;
        }

        private void Thread_ConnectionSensorChecker()
        {
            byte[] bConnectionStatus;
            int ret;

            DeviceEventArgs deviceEvent;

            while (bConnectionSensorThread)
            {
                bConnectionStatus = new byte[1];
                // A lost link is taken as a nonzero status byte with an MX_OK return. An error
                // return alone is not treated as a loss, and polling goes on.
                ret = MXIO_CS.MXEIO_CheckConnection(hConnection[0], 100, bConnectionStatus);

                if (bConnectionStatus[0] != 0 && ret == (int)MOXA_ERR_CODE.MX_OK)
                {
                    Trace.WriteLine("[MOXA_SP] ReadCoilStatus - AlarmIn Fail");
                    bConnectionSensorThread = false;

                    deviceEvent = new DeviceEventArgs();
                    deviceEvent.Command = (uint)REQ_COMMAND_CODE.DISCONNECT;
                    Event(connectionID, deviceEvent);

                    // The lost handle is closed, as the reconnect writes a new one over it.
                    MXIO_CS.MXEIO_Disconnect(hConnection[0]);

                    StartTimer();

                    return;
                }

                // AlarmOutControl takes the same lock, so a write and a poll pass never run
                // together.
                lock (devInfo)
                {
                    for (var k = 0; k < devInfo.moduleList.Count; k++)
                    {
                        //Alarm In Channel Check
                        if (devInfo.moduleList[k].moduleType == MODULE_TYPE.ALARM_IN)
                        {
                            uint[] readValueArray = new uint[1];
                            // List index k is read as slot k+1, because SetDeviceInfo reads slot 0
                            // as the head unit and appends later slots in order.
                            ret = MXIO_CS.DI_Reads(hConnection[0], (byte)(k + 1), (int)MODULE_CHANNEL.DI_FIRST, CHANNEL_COUNT, readValueArray);
                            if (ret == (int)MOXA_ERR_CODE.MX_OK)
                            {
                                for (var i = 0; i < CHANNEL_COUNT; i++)
                                {
                                    // This is level, not edge: a bit that stays set raises
                                    // ALARM_STATUS on every cycle. A value of 0x0005 reports
                                    // channels 0 and 2 each time.
                                    if ((readValueArray[0] & (1 << i)) == 0)
                                    {
                                        //not action
                                    }
                                    else
                                    {
                                        deviceEvent = new DeviceEventArgs();
                                        AlarmStatus alarm = new AlarmStatus();

                                        alarm.Module = (int)devInfo.moduleList[k].moduleNumber;
                                        alarm.Channel = i;

                                        deviceEvent.Command = (uint)REQ_COMMAND_CODE.ALARM_STATUS;
                                        deviceEvent.Data = alarm;

                                        Event(connectionID, deviceEvent);
                                    }
                                }
                            }
                        }
                        else if (devInfo.moduleList[k].moduleType == MODULE_TYPE.ALARM_OUT)
                        {
                            uint[] readValueArray = new uint[1];
                            ret = MXIO_CS.DO_Reads(hConnection[0], (byte)(k + 1), (int)MODULE_CHANNEL.DO_FIRST, CHANNEL_COUNT, readValueArray);
                            if (ret == (int)MOXA_ERR_CODE.MX_OK)
                            {
                                for (var i = 0; i < CHANNEL_COUNT; i++)
                                {
                                    bool alarmStatus = (readValueArray[0] & (1 << i)) != 0;

                                    // Only a change against the cached array raises an event. With
                                    // a cache of all false and a read of 0x0002, channel 1 is
                                    // reported on and then cached, so the next cycle stays quiet.
                                    if (alarmStatus != devInfo.moduleList[k].alarmOutArray[i])
                                    {
                                        deviceEvent = new DeviceEventArgs();
                                        AlarmOutControl alarm = new AlarmOutControl();

                                        alarm.Module = (int)devInfo.moduleList[k].moduleNumber;
                                        alarm.Channel = i;
                                        alarm.Action = alarmStatus;

                                        deviceEvent.Command = (uint)REQ_COMMAND_CODE.ALARM_OUT_CONTROL;
                                        deviceEvent.Data = alarm;

                                        Event(connectionID, deviceEvent);

                                        devInfo.moduleList[k].alarmOutArray[i] = alarmStatus;
                                    }
                                }
                            }
                        }
                    }
                }
                // With the 100 ms check timeout, one cycle takes roughly 100 to 200 ms plus the
                // reads.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// The credentials are stored but not sent to the device. On a failed connect, the error
        /// code is chosen by the userID comparison alone, and only the network-error branch can arm
        /// the reconnect timer, when bReconnect is 1.
        /// </summary>
        public void Connect(string modelName, string ipAddress, int port, string userID, string password, uint bReconnect)
        {
            this.ipAddress = ipAddress;
            this.port = port;
            this.userID = userID;
            this.password = password;

            DeviceEventArgs deviceEvent = new DeviceEventArgs();
            deviceEvent.Command = (uint)REQ_COMMAND_CODE.CONNECT;

            int ret = MXIO_CS.MXEIO_Connect(Encoding.UTF8.GetBytes(ipAddress), (ushort)port, 2000, hConnection);
            if (ret == (int)MOXA_ERR_CODE.MX_OK)
            {
                Console.WriteLine("MXEIO_Connect Success.");

                deviceEvent.Data = MOXA_RES_CODE.NOERR;
                // An exception from this call's HTTP request reaches the caller, and no Response
                // is raised.
                SetDeviceInfo(ipAddress, port);
                Response(connectionID, deviceEvent);
            }
            else
            {
                if (userID != "admin")
                {
                    deviceEvent.Data = MOXA_RES_CODE.ERR_LOGIN_ID;
                    Response(connectionID, deviceEvent);
                }
                else
                {
                	deviceEvent.Data = MOXA_RES_CODE.ERR_NETWORK;
                    Response(connectionID, deviceEvent);
               		if (bReconnect ==1) {
               			StartTimer();
               		}
                }
            }
        }

        /// <summary>
        /// Waits up to 5 s for the poll thread to see the cleared flag before aborting it, so the
        /// handle is not closed under a running read.
        /// </summary>
        public void Disconnect()
        {
            bConnectionSensorThread = false;

            if (connectionSensorThread != null
                && connectionSensorThread.Join(5000) == false
                && connectionSensorThread.IsAlive)
            {
                connectionSensorThread.Abort();
                connectionSensorThread.Join();
            }

            // A reconnect armed by a lost link or a failed connect ends too, once the poll thread
            // can no longer arm it.
            EndTimer();

            MXIO_CS.MXEIO_Disconnect(hConnection[0]);
        }

        /// <summary>
        /// Slots run from 0 up to and including the reported amount. If the amount read fails, the
        /// array stays 0 and only slot 0 is read. Slots whose type read fails are skipped.
        /// </summary>
        public void SetDeviceInfo(string ipAddress, int port)
        {
            int ret = 0;

            //set device info by http
            devInfo.DeviceName = "1";
            devInfo.moduleList.Clear();

            ushort[] slotAmountArray = new ushort[1];
            ret = MXIO_CS.Adp4K_ReadSlotAmount(hConnection[0], slotAmountArray);

            for (var i = 0; i < slotAmountArray[0] + 1; i++)
            {
                ushort[] moduleArray = new ushort[1];
                ret = MXIO_CS.MXIO_GetModuleType(hConnection[0], (byte)i, moduleArray);

                if (ret == (int)MOXA_ERR_CODE.MX_OK)
                {
                    // The type is formatted as uppercase hex without padding; 0x1A2B gives "1A2B",
                    // which names the model for slot 0 or builds the ModuleInfo for other slots.
                    string hexString = String.Format("{0:X}", moduleArray[0]);

                    if (i == 0)
                    {
                        devInfo.ModelName = "NA-" + hexString;
                    }
                    else
                    {
                        ModuleInfo mod = new ModuleInfo(hexString);
                        devInfo.moduleList.Add(mod);
                    }
                }
            }

            // Runs after the list is complete, so module numbers cover only the slots that were
            // read.
            devInfo.SetModuleNumber();

            devInfo.IpAddress = ipAddress;
            devInfo.Port = port;
            devInfo.ModelType = "MOXA";

            // The adapter page is parsed as text. Each line is matched by substring, and the fixed
            // prefix and suffix are stripped. A matching line whose markup differs keeps its tags
            // in the stored value.
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://" + ipAddress + "/cgi/network_adapter");
            request.Method = "GET";

            using HttpWebResponse response = (HttpWebResponse)request.GetResponse();
            using var sr = new StreamReader(response.GetResponseStream(), Encoding.UTF8);
            var html = sr.ReadToEnd();
            sr.Close();
            response.Close();

            // Splitting on '\n' leaves a trailing '\r' on each line, which is why the suffix
            // removed above ends in "\r".
            var lineList = html.Split('\n');
            foreach (string line in lineList)
            {
                if (line.Contains("Subnet Mask"))
                {
                    string temp = line.Replace("<tr><td></td><td>Subnet Mask : ", "");
                    devInfo.Subnet = temp.Replace("</td></tr>\r", "");
                }
                else if (line.Contains("Gateway"))
                {
                    string temp = line.Replace("<tr><td></td><td>Gateway : ", "");
                    devInfo.Gateway = temp.Replace("</td></tr>\r", "");
                }
                else if (line.Contains("MAC Address"))
                {
                    string temp = line.Replace("<tr><td></td><td>MAC Address : ", "");
                    devInfo.MacAddress = temp.Replace("</td></tr>\r", "");
                }
            }

            //alarm out value setting
            for (var i = 0; i < devInfo.moduleList.Count; i++)
            {
                // Seeds the cache with the outputs as they are now, so the poll thread's first
                // pass does not report every output that is already on as a change.
                if (devInfo.moduleList[i].moduleType == MODULE_TYPE.ALARM_OUT)
                {
                    uint[] readValueArray = new uint[1];
                    ret = MXIO_CS.DO_Reads(hConnection[0], (byte)(i + 1), (int)MODULE_CHANNEL.DO_FIRST, CHANNEL_COUNT, readValueArray);

                    if (ret == (int)MOXA_ERR_CODE.MX_OK)
                    {
                        for (var j = 0; j < CHANNEL_COUNT; j++)
                        {
                            devInfo.moduleList[i].alarmOutArray[j] = (readValueArray[0] & (1 << j)) != 0;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Stops any pending reconnect, then sends the live devInfo object itself, which the poll
        /// thread goes on updating under its lock.
        /// </summary>
        public void GetObject()
        {
        	EndTimer();
        	
            DeviceEventArgs deviceEvent = new DeviceEventArgs();
            deviceEvent.Data = devInfo;
            deviceEvent.Command = (uint)REQ_COMMAND_CODE.GET_OBJECT;

            Response(connectionID, deviceEvent);

            StartThread();
        }

        /// <summary>
        /// DO_Writes sets all 16 channels at once, so the word is rebuilt from the cache and one
        /// bit is changed. A cache of 5 with channel 1 on gives 7; with channel 0 off it gives 4.
        /// </summary>
        public void AlarmOutControl(AlarmOutControl alarmOutControl)
        {
            DeviceEventArgs deviceEvent = new DeviceEventArgs();
            deviceEvent.Command = (uint)REQ_COMMAND_CODE.ALARM_OUT_CONTROL;

            lock (devInfo)
            {
                ModuleInfo targetModuleInfo = devInfo.GetModule((uint)alarmOutControl.Module, MODULE_TYPE.ALARM_OUT);

                int hexValue = targetModuleInfo.GetAlarmOutHex();

                if (alarmOutControl.Action)
                {
                    hexValue |= 1 << alarmOutControl.Channel;
                }
                else
                {
                    hexValue &= ~(1 << alarmOutControl.Channel);
                }

                // The cache is not updated here. The poll thread sees the new output on its next
                // read, raises ALARM_OUT_CONTROL through Event and updates the cache.
                int ret = MXIO_CS.DO_Writes(hConnection[0], (byte)targetModuleInfo.moduleSequence, (int)MODULE_CHANNEL.DO_FIRST, CHANNEL_COUNT, (uint)hexValue);

                if (ret == (int)MOXA_ERR_CODE.MX_OK)
                {
                    alarmOutControl.ResCode = MOXA_RES_CODE.NOERR;
                }
                else
                {
                    alarmOutControl.ResCode = MOXA_RES_CODE.ERR_NETWORK;
                }

                deviceEvent.Data = alarmOutControl;
                Response(connectionID, deviceEvent);
            }
        }

        /// <summary>
        /// Runs on a pool thread. A successful connect is reported through Event with CONNECT, not
        /// through Response, so listeners learn of the reconnect the same way they learned of the
        /// loss.
        /// </summary>
        void ConnectTimer(object state)
        {
        	int ret = MXIO_CS.MXEIO_Connect(Encoding.UTF8.GetBytes(ipAddress), (ushort)port, 2000, hConnection);
            if (ret == (int)MOXA_ERR_CODE.MX_OK)
            {
            	try
            	{
            		SetDeviceInfo(ipAddress, port);
            	}
            	catch (Exception e) when (e is WebException || e is IOException)
            	{
            		// The adapter's page could not be read: this try fails like a network error,
            		// its handle is closed and the timer tries again in 5 s.
            		MXIO_CS.MXEIO_Disconnect(hConnection[0]);
            		connectTimer?.Change(5000, 0);
            		return;
            	}
            	DeviceEventArgs deviceEvent = new DeviceEventArgs();
            	deviceEvent.Command = (uint)REQ_COMMAND_CODE.CONNECT;
            	Event(connectionID, deviceEvent);
            	
            	// A due time of -1 stops further callbacks but keeps the timer object, so
            	// StartTimer will not make a new one until EndTimer disposes it; a listener's
            	// GetObject may have done so already.
            	connectTimer?.Change(-1, 0);
            	
            } else {
                Trace.WriteLine("[MOXA_SP - Connection Timer] Network Error");
            	
            	// If Timer End, New Timer Operate
        		if (connectTimer!=null) {
        			// The due time is reset with period 0, so after the first failure each retry
        			// is scheduled one at a time by the callback.
        			connectTimer.Change(5000, 0);		
        		}	
            }
        }
        
        public void StartTimer() 
        {
        	// if timer exists, not create timer
        	if (connectTimer == null) {
        		// The first try comes 5 s after arming. The 5 s period applies only until the
        		// callback resets the timer.
        		connectTimer = new Timer(new TimerCallback(ConnectTimer), this, 5000, 5000);
        	}
        }

        public void EndTimer()
        {
        	if (connectTimer!=null) {
        		AutoResetEvent autoEvent = new AutoResetEvent(false);
        		// Dispose with a wait handle signals once queued callbacks finish. The field is
        		// cleared before the wait, so StartTimer can arm a new timer meanwhile.
        		connectTimer.Dispose(autoEvent);
        		connectTimer = null;
        		// A callback still running after the wait signals the event later, so it is closed
        		// only once signalled.
        		if (autoEvent.WaitOne(5000, false)) {
        			autoEvent.Close();
        		}
        	}
        }
    }
}
