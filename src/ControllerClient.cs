/*
 * Manages one connection to a measuring device over USB HID or a serial port. It runs the
 * identification handshake, then runs a background loop that moves one inbound and one outbound
 * text packet per pass, and turns device replies into events, plot points and file-transfer state.
 * initConnection must succeed before start_client, which needs menu set and starts both the 1000
 * ms ping timer and the worker loop. The shared ConnectionAlive counter is restored to
 * CONNECTION_ALIVE_MAX by every processed message and lowered by each ping and each failed send;
 * at zero the worker stops and raises the disconnected event. Every outgoing command passes
 * through submitPacket, which appends a checksum.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;

using System.Diagnostics;
using System.Net.Sockets;
using System.Timers;
using System.Windows.Media;
using HidSharp;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;

namespace Controller_Win
{
    public class ControllerClient
    {
        /// <summary>
        /// Transport used by this client; the parameterless constructor wires no device and leaves
        /// it at NONE.
        /// </summary>
        public enum CONNECTIONTYPE
        {
            NONE = 0,
            USBHID,
            WIFI,
            COM
        };

        /// <summary>
        /// Number of unanswered pings tolerated: every processed message restores this value and
        /// each ping tick subtracts one, so with the 1000 ms interval set in start_client about
        /// five silent seconds end the connection.
        /// </summary>
        public const int CONNECTION_ALIVE_MAX = 5;
        /// <summary>
        /// Cap on pending outgoing packets; once the queue holds this many, submitPacket drops new
        /// ones without notice.
        /// </summary>
        public const int OUT_MESSAGE_MAX = 100;
        /// <summary>
        /// Default worker sleep in milliseconds between queue passes; start_file_tranfer lowers it
        /// to 5 and end_file_transfer restores it.
        /// </summary>
        public const int MAIN_THREAD_DELAY = 100;
        private string _ClientID = null;
        /// <summary>
        /// Liveness counter shared by the worker thread, the ping timer thread and the device error
        /// handlers; zero means not connected, and the worker loop runs only while it is positive.
        /// </summary>
        private int _ConnectionAlive = 0;
        private CONNECTIONTYPE _ConnectionType;

        public DEVICETYPE deviceType;

        public string ClientID
        {
            get { return _ClientID; }
            set { _ClientID = value; }
        }

        public int ConnectionAlive
        {
            get { return _ConnectionAlive; }
            set { _ConnectionAlive = value; }
        }

        public CONNECTIONTYPE ConnectionType
        {
            get { return _ConnectionType; }
            set { _ConnectionType = value; }
        }

        /// <summary>
        /// Drives data_scan_event; enabled in start_client and disabled when the worker loop ends.
        /// </summary>
        public System.Timers.Timer pingTimer = new System.Timers.Timer();

        /// <summary>
        /// Runs bw_DoWork, the packet loop, once start_client starts it.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();


        //out going message queue
        public ConcurrentQueue<string> OutQueue = new ConcurrentQueue<string>();

        /// <summary>
        /// Inbound messages; after a successful handshake initConnection replaces it with the
        /// device's own receive buffer, so the device reader fills it directly.
        /// </summary>
        public ConcurrentQueue<string> InQueue = new ConcurrentQueue<string>();


        /// <summary>
        /// Reused for every data reply: each parse overwrites it and this same instance is passed
        /// to listeners.
        /// </summary>
        public SingleMeasurement currentMeasurement = new SingleMeasurement();

        public ObservableCollection<File_Data> files_data_list = new ObservableCollection<File_Data>();
        /// <summary>
        /// Mode before the latest parse, used to detect mode changes in data replies.
        /// </summary>
        private MEASUREMODE previous_measureMode;

        public string current_file_str = "";
        /// <summary>
        /// Last message processed; data replies equal to it are treated as repeats and skipped.
        /// </summary>
        public string current_message;

        public ObservableCollection<F9xFile> local_files = new ObservableCollection<F9xFile>();
        public ObservableCollection<F9xFile> remote_files = new ObservableCollection<F9xFile>();

        //data sources
        public F9xHidDevice HidDev;

        public F9xSerialPortDevice COMDev;
        /// <summary>
        /// Read by the worker on every pass, so a change takes effect at its next sleep.
        /// </summary>
        private int main_thread_delay = MAIN_THREAD_DELAY; //block time for inqueueu checking

        public DisplayMeasure Measures;

        //most recently updated file data
        public F9xFile current_trigger_measure_file;

        public F9xFile current_continuous_measure_file;

        /// <summary>
        /// Signalled by OnInQueueUpdated when the HID device reports new input.
        /// </summary>
        private ManualResetEvent mre = new ManualResetEvent(false);

        public LineSeries C2H4_series;
        public LineSeries CO2_series;
        public LineSeries O2_series;
        public clientMenu menu;

        //file data transfer variables
        public int lost_packet = 0; //packet loss information

        /// <summary>
        /// Follows the controls toggle button; while true, ping ticks and navigation keys also
        /// request the device screen.
        /// </summary>
        private bool getScreen = false;
        /// <summary>
        /// Last screen message shown; a new one is drawn only when it differs.
        /// </summary>
        private string screen_packet = "";
        public F9xFile temp_file;
        /// <summary>
        /// Number of characters received so far in the current transfer, not a percentage.
        /// </summary>
        public int file_tranfer_progress;
        /// <summary>
        /// Becomes 1 when the device sends a file_tran packet numbered 0.
        /// </summary>
        public int file_tranfer_done = 0;
        /// <summary>
        /// Sequence number expected in the next file_tran packet; any value above 1 means a
        /// transfer is under way, which pauses the data pings.
        /// </summary>
        public int file_tranfer_counter = 1;
        /// <summary>
        /// When false, data_scan_event sends no pings and therefore stops lowering ConnectionAlive.
        /// </summary>
        public bool data_scan_enable = true;

        /// <summary>
        /// Hooking Raisehiderror lets a device error drop ConnectionAlive to zero, which ends the
        /// worker loop.
        /// </summary>
        public ControllerClient(F9xHidDevice dev)
        {
            ConnectionType = CONNECTIONTYPE.USBHID;
            HidDev = dev;
            dev.Raisehiderror += Onhiderror;
            init();
        }

        /// <summary>
        /// Hooking RaiseSerialError lets a port error drop ConnectionAlive to zero, which ends the
        /// worker loop.
        /// </summary>
        public ControllerClient(F9xSerialPortDevice dev)
        {
            ConnectionType = CONNECTIONTYPE.COM;
            COMDev = dev;
            dev.RaiseSerialError += onSerialError;
            init();
        }

        /// <summary>
        /// Creates a client with no device attached; only the worker and the plot series are
        /// prepared.
        /// </summary>
        public ControllerClient()
        {
            init();
        }

        //invoke events

        public event clientConnected RaiseClientConnected;

        //invoke events

        public event clientConnectionFailed RaiseClientConnectionFailed;

        //invoke events

        public event clientDisconnected RaiseClientDisconnected;

        //invoke events

        public event clientMenuUpdated RaiseClientMenuUpdated;

        //invoke events

        public event clientDataGridFileUpdated RaiseClientDataGridFileUpdated;

        //invoke events

        public event clientDataGridCurrentFileUpdated RaiseClientDataGridCurrentFileUpdated;

        //invoke events

        public event clientMeasureModeUpdated RaiseClientMeasureModeUpdated;

        //invoke events

        public event clientTriggerModeDataUpdated RaiseClientTriggerModeDataUpdated;

        //invoke events

        public event clientContinuousModeDataUpdated RaiseClientContinuousModeDataUpdated;

        /// <summary>
        /// Carries status texts such as packet loss reports, which pass true as the last argument.
        /// </summary>
        public event clientMessage RaiseClientMessage;

        /// <summary>
        /// Called once from each constructor to set up the worker and the three plot series.
        /// </summary>
        public void init()
        {
            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;

            bw.DoWork += bw_DoWork;

            // Each series gets one point per continuous-mode data reply, plotted against the local
            // time the reply was processed.
            C2H4_series = new LineSeries
            {
                StrokeThickness = 2,
                MarkerSize = 2,
                CanTrackerInterpolatePoints = false,
                Title = "C2H4",
                Color = OxyColors.SeaGreen,
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.SeaGreen
            };

            CO2_series = new LineSeries
            {
                StrokeThickness = 2,
                MarkerSize = 3,
                CanTrackerInterpolatePoints = false,
                Title = "CO2",
                Color = OxyColors.CornflowerBlue,
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.CornflowerBlue
            };

            O2_series = new LineSeries
            {
                StrokeThickness = 2,
                MarkerSize = 3,
                CanTrackerInterpolatePoints = false,
                Title = "O2",
                Color = OxyColors.PaleVioletRed,
                MarkerType = MarkerType.Circle,
                MarkerFill = OxyColors.PaleVioletRed
            };
        }

        /// <summary>
        /// Records the device model chosen from the hello reply; data parsing depends on it.
        /// </summary>
        public void InitDev(DEVICETYPE dev)
        {
            deviceType = dev;
        }

        /// <summary>
        /// Each pass handles at most one inbound and one outbound packet, then sleeps. Once
        /// ConnectionAlive is no longer positive, from ping timeouts, send failures or device
        /// errors, it tears down the connection and stops the ping timer.
        /// </summary>
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            while (ConnectionAlive > 0)
            {
                processInOut();

                Thread.Sleep(main_thread_delay);
            }

            DeInitConnection();
            pingTimer.Enabled = false;
        }


        /// <summary>
        /// Only the serial port is closed here; the HID device is left as is. The counter is then
        /// zeroed and the disconnected event raised.
        /// </summary>
        private void DeInitConnection()
        {
            if (ConnectionType == CONNECTIONTYPE.USBHID)
            {
            }
            else
            {
                COMDev.close();
            }
            ConnectionAlive = 0;
            RaiseClientDisconnected(this);
        }

        /// <summary>
        /// Taking one message from each queue per pass interleaves reading and writing; a burst of
        /// 10 inbound messages at the default 100 ms delay takes about a second to drain.
        /// </summary>
        private void processInOut()
        {
            if (!InQueue.IsEmpty)
            {
                string command;
                InQueue.TryDequeue(out command);
                if (command != null)
                {
                    processReceivedMessage(command);
                }
            }

            if (!OutQueue.IsEmpty)
            {
                string cmd;
                OutQueue.TryDequeue(out cmd);
                // A null entry comes from submitPacket when packetAddChecksum rejected the text;
                // it is dropped here.
                if (cmd != null)
                {
                    sendPacket(cmd);
                }
            }
        }

        private void OnInQueueUpdated()
        {
            mre.Set();
        }

        /// <summary>
        /// Called from the UI, timer and worker threads, which the concurrent queue allows.
        /// </summary>
        public void submitPacket(string packet)
        {
            packet = packetAddChecksum(packet);
            if (OutQueue.Count < OUT_MESSAGE_MAX)
            {
                OutQueue.Enqueue(packet);
            }
        }

        /// <summary>
        /// XORs the first lenght characters of msg, walking from the last to the first, with each
        /// char cut to its low byte; an empty range gives 0.
        /// </summary>
        private static byte checksum(string msg, int lenght)
        {
            byte CS = 0;
            while (lenght-- != 0)
                CS ^= (byte) msg[lenght];
            return CS;
        }

        public static string packetAddChecksum(string packet)
        {
            if (packet == null || packet[0] != '@') return null;
            var slen = packet.Length;
            if (packet[packet.Length - 1] == '\n')
            {
                slen--;
            }
            var temp = packet.Substring(0, slen);
            var CS = (char) checksum(temp.Substring(1, slen - 1), slen - 1);
            // A checksum equal to newline or zero becomes '*', so the only newline stays the
            // terminator and no NUL char is sent.
            if (CS == '\n' || CS == 0) CS = '*';
            temp += "?";
            temp += CS;
            temp += "\n";
            return temp;
        }

        /// <summary>
        /// Sends nothing while the connection is down; each failed send counts against
        /// ConnectionAlive just like a missed ping.
        /// </summary>
        private void sendPacket(string packet)
        {
            if (ConnectionAlive <= 0) return;

            if (ConnectionType == CONNECTIONTYPE.USBHID)
            {
                try
                {
                    HidDev.send(packet);
                }
                catch (Exception ex)
                {
                    ConnectionAlive--;
                }
            }
            else if (ConnectionType == CONNECTIONTYPE.COM)
            {
                try
                {
                    COMDev.send(packet);
                }
                catch (Exception ex)
                {
                    ConnectionAlive--;
                }
            }
        }

        public void initConnection()
        {
            var count = 0;
            string str;
            var send_str = "@get ID\n";
            send_str = packetAddChecksum(send_str);

            if (ConnectionType == CONNECTIONTYPE.USBHID)
            {
                while (ConnectionAlive == 0)
                {
                    try
                    {
                        HidDev.send(send_str);
                    }
                    catch (Exception e)
                    {
                        // A HID send failure ends the attempts at once; the connection-failed
                        // event below is raised.
                        break;
                    }

                    // Only the first buffered message is examined per attempt.
                    HidDev.receive(500);
                    //check initial response
                    HidDev.buffer.TryDequeue(out str);

                    if (str != null)
                    {
                        processReceivedMessage(str);
                    }

                    count++;
                    if (count > 10)
                    {
                        break;
                    }
                }

                if (ConnectionAlive > 0)
                {
                    // From here on, the HID reader fills the queue the worker drains.
                    InQueue = HidDev.buffer;
                    HidDev.RaiseInQueueUpdated += OnInQueueUpdated;
                    HidDev.receiveAsync();
                }
                else RaiseClientConnectionFailed(this);
            }
            else if (ConnectionType == CONNECTIONTYPE.COM)
            {
                // Unlike the HID branch, a send or receive failure here counts as an attempt and
                // the loop retries instead of stopping.
                while (ConnectionAlive == 0)
                {
                    try
                    {
                        COMDev.send(send_str);
                        COMDev.receive(500);
                    }
                    catch (Exception e)
                    {
                        count++;
                        if (count > 10)
                        {
                            break;
                        }
                        continue;
                    }

                    //check initial response
                    COMDev.buffer.TryDequeue(out str);
                    if (str != null)
                    {
                        processReceivedMessage(str);
                    }

                    count++;
                    if (count > 10)
                    {
                        break;
                    }
                }

                if (ConnectionAlive > 0)
                {
                    // The serial reader now feeds InQueue directly; no update event is hooked for
                    // serial.
                    InQueue = COMDev.buffer;
                    COMDev.receiveAsync();
                }
                else RaiseClientConnectionFailed(this);
            }
        }

        /// <summary>
        /// Dispatches one device message by substring, testing the cases in the order written, so a
        /// message matching several keywords is handled by the first. Every call restores
        /// ConnectionAlive to its maximum whatever the content, and ends by storing the message as
        /// current_message for repeat detection.
        /// </summary>
        public void processReceivedMessage(string message)
        {
            Debug.WriteLine(message);

            ConnectionAlive = CONNECTION_ALIVE_MAX;

            //Check ID MESSAGE To Identify connection.
            if (message.Contains(":hello"))
            {
                // The text before the first ':' is the device identity; the model is the first of
                // 950, 920, 940 and 960 it contains, and 900 only when none of those match.
                var str_arr = message.Split(':');
                if (str_arr[0].Contains("950") || str_arr[0].Contains("920") ||
                    str_arr[0].Contains("940") || str_arr[0].Contains("960"))
                {
                    // The identity is fixed by the first hello; later hellos are ignored and do
                    // not raise connected again.
                    if (ClientID == null)
                    {
                        ClientID = str_arr[0];
                        if (str_arr[0].Contains("950"))
                            InitDev(DEVICETYPE.F950);
                        else if (str_arr[0].Contains("920"))
                            InitDev(DEVICETYPE.F920);
                        else if (str_arr[0].Contains("940"))
                            InitDev(DEVICETYPE.F940);
                        else if (str_arr[0].Contains("960"))
                            InitDev(DEVICETYPE.F960);
                        RaiseClientConnected(this);
                    }
                }
                else
                {
                    if (str_arr[0].Contains("900"))
                    {
                        if (ClientID == null)
                        {
                            ClientID = str_arr[0];
                            InitDev(DEVICETYPE.F900);
                            RaiseClientConnected(this);
                        }
                    }
                }
            }
            else if (message.Contains(",idle"))
            {
                currentMeasurement.measureMode = MEASUREMODE.IDLE;
            }
            else if (message.Contains("data,"))
            {
                if (deviceType != DEVICETYPE.F900)
                {
                    // A data reply is skipped only when it contains Trigger and repeats the
                    // previous message exactly, so a held trigger reading is reported once, while
                    // replies without Trigger are always processed.
                    if (!message.Contains("Trigger") || !message.Equals(current_message))
                    {
                        previous_measureMode = currentMeasurement.measureMode;

                        currentMeasurement.parse(message, deviceType, Setting_window.current_profile, 's');

                        if (currentMeasurement.measureMode == MEASUREMODE.CONTINUOUS)
                        {
                            // F920 readings add no C2H4 point.
                            if (deviceType != DEVICETYPE.F920)
                                C2H4_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                    currentMeasurement.C2H4));
                            CO2_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                currentMeasurement.CO2));
                            O2_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                currentMeasurement.O2));
                            RaiseClientContinuousModeDataUpdated(this, currentMeasurement);
                        }

                        // When the previous mode was IDLE or differs from the parsed one,
                        // listeners get the mode and the device is asked for its current file.
                        if (previous_measureMode == MEASUREMODE.IDLE ||
                            previous_measureMode != currentMeasurement.measureMode)
                        {
                            RaiseClientMeasureModeUpdated(this, currentMeasurement.measureMode);
                            submitPacket("@get file_cur\n");
                        }

                        if (currentMeasurement.measureMode == MEASUREMODE.TRIGGER)
                        {
                            RaiseClientTriggerModeDataUpdated(this, currentMeasurement);
                        }
                    }
                }
                else
                {
                    // F900 devices skip any exact repeat, and their mode is not reported from data
                    // replies.
                    if (!message.Equals(current_message))
                    {
                        currentMeasurement.parse(message, deviceType, Setting_window.current_profile, 's');

                        if (currentMeasurement.measureMode == MEASUREMODE.CONTINUOUS)
                        {
                            C2H4_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                currentMeasurement.C2H4));
                            CO2_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                currentMeasurement.CO2));
                            O2_series.Points.Add(new DataPoint(DateTimeAxis.ToDouble(DateTime.Now),
                                currentMeasurement.O2));
                            RaiseClientContinuousModeDataUpdated(this, currentMeasurement);
                        }
                    }
                }
            }
            else if (message.Contains("file_list"))
            {
                // Name and size are the second and third comma fields; a malformed line raises no
                // event but is still acknowledged.
                var split = message.Split(',');
                try
                {
                    var temp = new File_Data
                    {
                        Name = string.Copy(split[1]),
                        Size = int.Parse(split[2])
                    };
                    RaiseClientDataGridFileUpdated(this, temp);
                }
                catch (Exception ex)
                {
                }

                submitPacket("@get fl_ack\n");
            }
            else if (message.Contains("file_cur"))
            {
                var split = message.Split(',');
                // Raised only when the name differs from the one last stored; the stored name has
                // newlines removed.
                if (!current_file_str.Equals(split[1]))
                {
                    current_file_str = string.Copy(split[1]);
                    current_file_str = current_file_str.Replace("\n", "");
                    this.RaiseClientDataGridCurrentFileUpdated(this, current_file_str);
                }
            }
            else if (message.Contains("file_tran"))
            {
                // The expected number appends the packet, 0 marks the end, and a higher number
                // counts a loss and moves the expectation on by 2; lower numbers and unreadable
                // ones (-1) are ignored. Example: expecting 3 and receiving 5 sets the expectation
                // to 5 and lost_packet to 1.
                var counter = get_file_counter(message);
                if (counter == file_tranfer_counter)
                {
                    // Everything after the first "$," is raw file text; the packet is also kept as
                    // a measure when it parses.
                    var idx = message.IndexOf("$,");
                    var temp_measure = new SingleMeasurement();
                    if (temp_measure.parse(message, deviceType, Setting_window.current_profile, 's')) temp_file.measures.Add(temp_measure);
                    temp_file.raw += message.Substring(idx + 2);
                    file_tranfer_progress = temp_file.raw.Length;
                    // Size is the received text length plus one.
                    temp_file.Size = temp_file.raw.Length + 1;
                    file_tranfer_counter++;
                }
                else if (counter == 0)
                {
                    file_tranfer_done = 1;
                }
                else if (counter > file_tranfer_counter)
                {
                    file_tranfer_counter = file_tranfer_counter + 2;
                    lost_packet++;
                    RaiseClientMessage(this, lost_packet + " packet(s) lost! Restart downloading...", true);
                }
            }

            //measure_mode
            else if (message.Contains("measure_mode"))
            {
                if (message.Contains("Trigger")) currentMeasurement.measureMode = MEASUREMODE.TRIGGER;
                else currentMeasurement.measureMode = MEASUREMODE.CONTINUOUS;
                RaiseClientMeasureModeUpdated(this, currentMeasurement.measureMode);
            }
            else if (message.Contains("screen"))
            {
                // The new screen text is stored, and the redraw is marshalled onto the UI thread
                // because this runs on the worker thread.
                if (screen_packet.GetHashCode() != message.GetHashCode())
                {
                    screen_packet = message;
                    menu.controlScreen.deviceScreen.screenContent = screen_packet;
                    App.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        if (menu.controlScreen != null) menu.reDrawControlScreen();
                    }));
                }
            }

            current_message = message;
        }

        /// <summary>
        /// Returns 0 when the text is not a float.
        /// </summary>
        private float parseMeasure(string measure)
        {
            float res;
            var success = float.TryParse(measure, out res);
            if (success) return res;
            return 0;
        }

        /// <summary>
        /// Resets transfer state, collects incoming data in a new temp_file and switches the worker
        /// to a 5 ms delay so packets are drained quickly. Call end_file_transfer afterwards to
        /// restore the delay and resume pings.
        /// </summary>
        public void start_file_tranfer(File_Data fd)
        {
            temp_file = null;
            file_tranfer_progress = 0;
            file_tranfer_counter = 1;
            file_tranfer_done = 0;
            main_thread_delay = 5;
            lost_packet = 0;
            temp_file = new F9xFile(fd);
            submitPacket("@get file_tran:" + fd.Name +"\n");
        }

        /// <summary>
        /// Clears the local list and asks for the current file and the list; entries arrive later
        /// as file_cur and file_list replies through the events.
        /// </summary>
        public void start_file_list()
        {
            files_data_list.Clear();
            submitPacket("@get file_cur\n");
            submitPacket("@get file_list\n");
        }

        public void end_file_transfer()
        {
            // A counter of 1 lets data_scan_event send pings again.
            file_tranfer_counter = 1;
            // Normal polling speed returns.
            main_thread_delay = MAIN_THREAD_DELAY;
        }

        /// <summary>
        /// Returns the number between the first two '$' characters, so a message containing "$12$"
        /// gives 12, and -1 when that text is not an integer.
        /// </summary>
        private int get_file_counter(string message)
        {
            int counter;
            var index = message.IndexOf('$');
            var index2 = message.IndexOf('$', index + 1);
            var str = message.Substring(index + 1, index2 - index - 1);
            if (int.TryParse(str, out counter)) return counter;
            return -1;
        }

        /// <summary>
        /// Requires menu, its controlScreen and ClientID to be set, since they supply the buttons
        /// and name the recent CSV files. Starts the ping timer and the worker, maps the control
        /// screen buttons to key commands (measure and save both send the save key), and writes the
        /// header to both recent files.
        /// </summary>
        public void start_client()
        {
            ping_timer_task_scheduler(1000);
            bw.RunWorkerAsync();
            menu.RaiseClientMenuClicked += OnClientMenuClicked;
            menu.controlScreen.down_button.Click += OnDownButtonClicked;
            menu.controlScreen.up_button.Click += OnUpButtonClicked;
            menu.controlScreen.left_button.Click += OnLeftButtonClicked;
            menu.controlScreen.right_button.Click += OnRightButtonClicked;
            menu.controlScreen.measure_button.Click += OnMeasureButtonClicked;
            menu.controlScreen.power_button.Click += OnPowerButtonClicked;
            menu.controlScreen.save_button.Click += OnMeasureButtonClicked;
            menu.controlScreen.stop_button.Click += OnStopButtonClicked;
            menu.controlScreen.enter_button.Click += OnEnterButtonClicked;
            // Files are named after ClientID, so a client "X" uses "X_Trigger.csv" and
            // "X_Continuous.csv" in the recent folder under the user's Documents folder.
            current_trigger_measure_file = new F9xFile(ClientID + "_Trigger" + ".csv", 0);
            current_trigger_measure_file.path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" +
                                                MainWindow.software_branch + @"\recent";
            current_continuous_measure_file = new F9xFile(ClientID + "_Continuous" + ".csv", 0);
            current_continuous_measure_file.path = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\" +
                                                   MainWindow.software_branch + @"\recent";
            const string header = "Date,Time,Mode,C2H4(ppm),O2(%),CO2(%),RH(%),Temperature(C),FLow(ml),GPS_Lon,GPS_Lat,raw\r\n";
            MainWindow.WriteFileAsync(current_continuous_measure_file.path, current_continuous_measure_file.Name, header, false);
            MainWindow.WriteFileAsync(current_trigger_measure_file.path, current_trigger_measure_file.Name, header, false);
        }

        /// <summary>
        /// Elapsed fires on a thread-pool thread, so data_scan_event runs alongside the worker
        /// loop.
        /// </summary>
        public void ping_timer_task_scheduler(int interval)
        {
            pingTimer.Elapsed += data_scan_event;
            pingTimer.Interval = interval;
            pingTimer.Enabled = true;
        }

        /// <summary>
        /// A tick is skipped during a file transfer (counter above 1) or while scanning is
        /// disabled; this also freezes the liveness countdown.
        /// </summary>
        private void data_scan_event(object source, ElapsedEventArgs e)
        {
            if (file_tranfer_counter <= 1 && data_scan_enable)
            {
                submitPacket("@get data\n");
                // Atomic, so a reset to CONNECTION_ALIVE_MAX by the worker thread is not lost.
                Interlocked.Decrement(ref _ConnectionAlive);
                if (getScreen)
                {
                    // The window belongs to the UI thread, so its visibility is read there.
                    if (App.Current.Dispatcher.Invoke(() => menu.controlScreen.Visibility) == Visibility.Visible)
                    {
                        // Holds this timer thread so the screen request is queued 500 ms after the
                        // data request.
                        Thread.Sleep(500);
                        submitPacket("@get screen\n");
                    }
                }
            }
        }

        /// <summary>
        /// Used after navigation and save keys, so the shown screen refreshes while screen polling
        /// is on.
        /// </summary>
        private void checkScreen()
        {
            if (getScreen)
            {
                submitPacket("@get screen\n");
            }
        }

        /// <summary>
        /// Forwards every menu click; only a toggle whose name contains "controls" switches screen
        /// polling on or off.
        /// </summary>
        private void OnClientMenuClicked(ToggleButton tb)
        {
            RaiseClientMenuUpdated(this, tb);
            if (tb.Name.Contains("controls"))
            {
                if (tb.IsChecked.Value) getScreen = true;
                else getScreen = false;
            }
        }

        /// <summary>
        /// Zeroing the counter makes the worker leave its loop on its next check and run
        /// DeInitConnection.
        /// </summary>
        private void Onhiderror()
        {
            ConnectionAlive = 0;
        }

        private void onSerialError()
        {
            ConnectionAlive = 0;
        }

        /// <summary>
        /// Navigation and save keys also request a screen refresh; power, stop and enter do not.
        /// </summary>
        private void OnDownButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key down\n");
            checkScreen();
        }

        private void OnUpButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key up\n");
            checkScreen();
        }

        private void OnLeftButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key left\n");
            checkScreen();
        }

        private void OnRightButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key right\n");
            checkScreen();
        }

        private void OnMeasureButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key save\n");
            checkScreen();
        }

        private void OnPowerButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key onoff\n");
        }

        private void OnStopButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key stop\n");
        }

        private void OnEnterButtonClicked(object sender, RoutedEventArgs e)
        {
            submitPacket("@set Key enter\n");
        }

        /// <summary>
        /// Handler signatures for the events above; each passes the raising client first.
        /// </summary>
        public delegate void clientConnected(ControllerClient c);

        public delegate void clientConnectionFailed(ControllerClient c);

        public delegate void clientContinuousModeDataUpdated(ControllerClient c, SingleMeasurement m);

        public delegate void clientDataGridCurrentFileUpdated(ControllerClient c, string f);

        public delegate void clientDataGridFileUpdated(ControllerClient c, File_Data f);

        public delegate void clientDisconnected(ControllerClient c);

        public delegate void clientMeasureModeUpdated(ControllerClient c, MEASUREMODE m);

        public delegate void clientMenuUpdated(ControllerClient c, ToggleButton tb);

        public delegate void clientMessage(ControllerClient c, string m, bool showID);

        public delegate void clientTriggerModeDataUpdated(ControllerClient c, SingleMeasurement m);
    }
}
