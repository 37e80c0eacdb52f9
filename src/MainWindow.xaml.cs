/*
 * Main window of a WPF desktop controller for instruments that report CO2, O2, C2H4, temperature,
 * humidity and flow, reached over USB HID or a Bluetooth serial port. A System.Timers timer runs a
 * few scan rounds over both device managers. Each new device is wrapped in a ControllerClient,
 * subscribed to and connected, and connected clients appear by ClientID in the device list box.
 * Picking an entry sets selectingClient, which the panel builders, menu toggles, file, calibration
 * and command handlers and a once-a-second background worker all read. Client events from other
 * threads are marshalled through Dispatcher, firmware flashing drives a bundled command-line tool,
 * and status lines are prepended to a bound property.
 */
using MahApps.Metro;
using MahApps.Metro.Controls;
using MahApps.Metro.Controls.Dialogs;
using Microsoft.Win32;
using OxyPlot;
using OxyPlot.Axes;
using OxyPlot.Series;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using FontWeights = System.Windows.FontWeights;

namespace Controller_Win
{
    public partial class MainWindow : MetroWindow, INotifyPropertyChanged
    {
        /// <summary>
        /// Static variables accessed by other classes
        /// </summary>
        public static List<ControllerClient> client_list = new List<ControllerClient>();
        /// <summary>
        /// Kept in step with client_list: OnClientConnected adds to both and OnClientDisconnected
        /// removes from both. This list is the ItemsSource of dev_listBox, and get_client maps a
        /// selected string back to its client by ClientID, so the ID is the only link between the
        /// two lists.
        /// </summary>
        public static List<String> client_list_str = new List<String>();

        /// <summary>
        /// software_name and software_version make up the window title and the About dialog.
        /// software_branch also becomes a folder name under the user's Personal folder in
        /// create_backup_file, so changing it moves where backups are written.
        /// </summary>
        public static String software_name = "F-9x G.A.S";
        public static String software_branch = "Synolin Instruments, Inc.";
        public static String software_version = "v0.61 Beta";
        public static String software_copyright = "(C) Copyright 2016 Synolin Instruments, Inc.";
        public static String software_address = "Sample City, USA";
        public static String software_phone = "(+1)555-010-0100";
        public static String software_website = "https://www.vendor.example/";
        public static String software_support = "https://www.vendor.example/support";
        
        /// <summary>
        /// One Plotting control shared by every client. add_co2_graph, add_O2_graph and
        /// add_c2h4_graph swap the selected client's series into it, and display_clientMenu re-adds
        /// it to main_stackpanel each time a client is shown.
        /// </summary>
        Plotting main_plot;
        Custom_USB_HID_Manager usb_hid_man = new Custom_USB_HID_Manager();
        Custom_SerialPort_Manager serial_port_man = new Custom_SerialPort_Manager();
        
        /// <summary>
        /// Runs bw_DoWork for the life of the window. It is started once in the constructor and
        /// polls selectingClient about once a second.
        /// </summary>
        BackgroundWorker bw = new BackgroundWorker();

        /// <summary>
        /// Row of plot controls: zoom check boxes, the poll interval and graph length spinners, and
        /// the gas radio buttons. add_display_plot_RB empties and refills it on every client
        /// selection, and main_plot_display shows or hides it together with the plot.
        /// </summary>
        DockPanel Plot_RB_Stackpanel = new DockPanel();
        NumericUpDown PollInterval = new NumericUpDown();
        NumericUpDown windowMaxPoints = new NumericUpDown();
        Label Interval_lb = new Label();
        Label windowMaxPoints_lb = new Label();
        /// <summary>
        /// Drives device discovery. Scan_device_task_scheduler configures it disabled, discover_on
        /// enables it, and Scan_device_event turns it off on entry and back on only while scan
        /// rounds remain.
        /// </summary>
        System.Timers.Timer ScanDeviceTimer = new System.Timers.Timer();

        Label spin_indicator_text = new Label();
        FilesMenu fileMenu = new FilesMenu();
        /// <summary>
        /// A single grid reused for whichever client is selected; add_display_file_trigger_measure
        /// points its ItemsSource at that client's trigger-mode measurements.
        /// </summary>
        public MeasureDataGrid triggerModeMeasure_DG = new MeasureDataGrid();
        calibration_menu cal_menu = new calibration_menu();
        List<String> help_menu_item = new List<String>() {"help", "about"};

        Setting_window setting_window = new Setting_window();
        HelpMenu help_menu = new HelpMenu();

        CheckBox zoomx_cb;
        CheckBox zoomy_cb;
        RadioButton CO2_RB;
        RadioButton O2_RB;
        RadioButton C2H4_RB;
        CheckBox solid_cb;

        /// <summary>
        /// Continuous samples reach disk in batches of this size. With 10, the file is appended on
        /// the 10th, 20th, 30th sample and so on, each time with the Raw text of the last 10
        /// samples.
        /// </summary>
        int writeInterval = 10; // Interval that files will be written to  (continuous mode)
        /// <summary>
        /// Once a client's in-memory continuous list reaches this count, its measures, raw and Size
        /// are cleared. Because 20000 is a multiple of writeInterval, the batch ending at sample
        /// 20000 is written before the clear, so no sample is lost from the file.
        /// </summary>
        int continuousPointResetThreshold = 20000; // GraghPoint reset threshold
        /// <summary>
        /// Each continuous sample removes the oldest point from any of the three series holding
        /// more than this many points. It is set from the windowMaxPoints spinner at start and on
        /// every change.
        /// </summary>
        int window_max_point = 1000;

        /// <summary>
        /// The client picked in dev_listBox. It is null before any selection, when the selected
        /// name has no client, and after that client disconnects. The UI thread and bw_DoWork both
        /// read it, which is why several handlers copy it into a local before awaiting.
        /// </summary>
        ControllerClient selectingClient;

        /// <summary>
        /// timer limit for device discovering
        /// </summary>
        int moreScan = 3;

        /// <summary>
        /// Header written first by both save handlers. The rows come from
        /// SingleMeasurement.ToString with the connected client's device type, so the columns
        /// depend on that method matching this header.
        /// </summary>
        string file_header_2 = "Date,Time,Mode,C2H4(ppm),O2(%),CO2(%),FLow(ml),Validation\n";

        /// <summary>
        /// The order of steps matters: the timer must be configured before initCustomComponents
        /// calls discover_on to enable it, and InitializeComponent must run before dev_listBox and
        /// the other XAML elements are touched.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            
            Title = software_name +" "+software_version;
            
            dev_listBox.ItemsSource = client_list_str;

            // Scan rounds run 3000 ms apart; the timer stays disabled here and is first enabled by
            // discover_on inside initCustomComponents.
            Scan_device_task_scheduler(3000);

            bw.WorkerReportsProgress = true;
            bw.WorkerSupportsCancellation = true;
            bw.DoWork += new DoWorkEventHandler(bw_DoWork);
            // The worker loop starts right away but does nothing until a client is selected.
            bw.RunWorkerAsync();

            // Init CO2 graph
            main_plot = new Plotting("Carbon Dioxide Monitor Graph","CO2", SENSORTYPE.CO2,null); //null plotview, adding series into this later
            
            initCustomComponents();
            // With the window as its own DataContext, the status text box binding resolves to
            // Status_textBlock_text, and RaisePropertyChanged pushes each update to it.
            DataContext = this;
            
        }
        /// <summary>
        /// Builds the plot control row in code, starts discovery and wires this window's handlers
        /// onto buttons owned by the file menu, trigger grid, calibration menu, settings and help
        /// views. The controls are only created here; add_display_plot_RB places them later.
        /// </summary>
        private void initCustomComponents()
        {
            zoomx_cb = new CheckBox();
            zoomx_cb.Content = "X zoom";
            zoomx_cb.Checked += zoomx_cb_checked;
            zoomx_cb.Unchecked += zoomx_cb_Unchecked;
            zoomx_cb.Margin = new Thickness(0,0,20,0);
            zoomx_cb.FontWeight = FontWeights.Bold;

            zoomy_cb = new CheckBox();
            zoomy_cb.Content = "Y zoom";
            zoomy_cb.Checked += zoomy_cb_checked;
            zoomy_cb.Unchecked += zoomy_cb_Unchecked;
            zoomy_cb.Margin = new Thickness(0, 0, 20, 0);
            zoomy_cb.FontWeight = FontWeights.Bold;

            // The three radio buttons share one GroupName, so at most one is checked, and
            // toogle_graph picks the series to show from whichever it is.
            CO2_RB = new RadioButton();
            CO2_RB.Content = "CO2";
            CO2_RB.GroupName = "Graph_RB_Group";
            CO2_RB.Checked += CO2_Checked;
            CO2_RB.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            CO2_RB.FontWeight = FontWeights.Bold;
            CO2_RB.Margin = new Thickness(0, 0, 20, 0);
            CO2_RB.FontWeight = FontWeights.Bold;
            // Checking here raises Checked and calls add_co2_graph, which does nothing while no
            // client is selected; CO2 is therefore the series shown on the first selection.
            CO2_RB.IsChecked = true;

            O2_RB = new RadioButton();
            O2_RB.Content = "O2";
            O2_RB.GroupName = "Graph_RB_Group";
            O2_RB.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            O2_RB.Checked += O2_Checked;
            O2_RB.FontWeight = FontWeights.Bold;
            O2_RB.Margin = new Thickness(0, 0, 20, 0);
            O2_RB.FontWeight = FontWeights.Bold;

            C2H4_RB = new RadioButton();
            C2H4_RB.Content = "C2H4";
            C2H4_RB.GroupName = "Graph_RB_Group";
            C2H4_RB.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            C2H4_RB.Checked += C2H4_Checked;
            C2H4_RB.FontWeight = FontWeights.Bold;
            C2H4_RB.Margin = new Thickness(0, 0, 20, 0);
            C2H4_RB.FontWeight = FontWeights.Bold;

            Plot_RB_Stackpanel.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
            Plot_RB_Stackpanel.Height = 30;
            Plot_RB_Stackpanel.VerticalAlignment = System.Windows.VerticalAlignment.Center;

            // The value is in seconds. polling_interval_changed multiplies it by 1000 for the
            // client's pingTimer, so the minimum of 1 keeps that interval at 1000 ms or more.
            PollInterval.Minimum =  1;
            PollInterval.Interval = 1;
            PollInterval.Value = 1;
            PollInterval.Margin = new Thickness(0,0,20,0);
            PollInterval.ValueChanged += polling_interval_changed;

            Interval_lb.Content = "Interval (s)";
            Interval_lb.Margin = new Thickness(0,2,5,0);
            Interval_lb.FontWeight = FontWeights.Bold;

            windowMaxPoints.Minimum = 1000;
            windowMaxPoints.Interval = 100;
            windowMaxPoints.Value = 1000;
            // Value is a nullable double; reading it here keeps window_max_point equal to the
            // spinner before any ValueChanged event fires.
            window_max_point = (int)windowMaxPoints.Value.Value;
            windowMaxPoints.Margin = new Thickness(0, 0, 20, 0);
            windowMaxPoints.ValueChanged += windowMaxPoint_value_changed;

            windowMaxPoints_lb.Content = "Graph length";
            windowMaxPoints_lb.Margin = new Thickness(0, 2, 5, 0);
            windowMaxPoints_lb.FontWeight = FontWeights.Bold;

            // Enables the scan timer with three rounds; the first scan runs about one interval (3
            // s) later.
            discover_on();
            print_bottom_message("Searching for devices...");

            fileMenu.file_DG_local.SelectionChanged += File_DG_local_SelectionChanged;
            fileMenu.files_download_button.Click += Files_download_button_Click;
            fileMenu.files_open_button.Click += Files_open_button_Click;
            fileMenu.files_list_button.Click += Files_list_button_Click;
            fileMenu.measure_local_DG.files_save_button.Click += Files_save_button_Click;
            triggerModeMeasure_DG.clear_button.Click += Files_clear_button_Click;
            triggerModeMeasure_DG.files_save_button.Click += Files_save_trigger_button_Click;

            cal_menu.zero_start_button.Click += zero_calibration_click;
            cal_menu.span_start_button.Click += span_calibration_click;

            cal_menu.diagnosis_pane.diagnosis_start_button.Click += diagnosis_click;
            cal_menu.diagnosis_pane.RaisediagnosisFinished += OnDiagnosisFinished;

            triggerModeMeasure_DG.Margin = new Thickness(15, 0, 0, 0);
            triggerModeMeasure_DG.header.Content = "TRIGGER MODE MEASUREMENTS";

            setting_window.cont_RB.Checked += Cont_RB_Checked;
            setting_window.trig_RB.Checked += Trig_RB_Checked;
            // Called with null because no client exists yet at start-up;
            // dev_listBox_SelectionChanged calls it again with the chosen client.
            setting_window.init_mode(null);
            setting_window.apply_validation_profile_CB.Checked += Apply_validation_profile_CB_Checked;
            setting_window.apply_validation_profile_CB.Unchecked += Apply_validation_profile_CB_Unchecked;

            help_menu.Firmware_install_button.Click += Firmware_install_button_Click;

        }

        /// <summary>
        /// Flashing firmware needs two checks. check_device_DFU_mode must report exactly one device
        /// in DFU mode, and the text box must hold a path containing ".dfu". A result of 0 shows an
        /// error dialog, 1 goes on to the file check, and -1 shows nothing. Any exception, for
        /// example when the tool cannot be started, is reported on the status line.
        /// </summary>
        private void Firmware_install_button_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                int dev = check_device_DFU_mode();

                if (dev == 0)
                {
                    MetroDialogSettings mySettings = new MetroDialogSettings()
                    {
                        ColorScheme = MetroDialogColorScheme.Theme,
                        AnimateShow = false,
                        AnimateHide = true
                    };
                    show_message_dialog_2("ERROR", "No device in DFU mode detected!",MessageDialogStyle.Affirmative, mySettings);
                }
                else if (dev == 1)
                {
                    if (help_menu.file_select_TB.Text.Contains(".dfu"))
                    {
                        firmware_download(help_menu.file_select_TB.Text);
                    }
                    else
                    {
                        MetroDialogSettings mySettings = new MetroDialogSettings()
                        {
                            ColorScheme = MetroDialogColorScheme.Theme,
                            AnimateShow = false,
                            AnimateHide = true
                        };
                        show_message_dialog_2("ERROR", "Please select a .dfu file!", MessageDialogStyle.Affirmative, mySettings);
                    }
                }

            }
            catch (Exception ex)
            {
                print_bottom_message("Error: " + ex.Message);
            }


        }
        /// <summary>
        /// Run the DFU command line tool to look for a device in DFU mode
        /// </summary>
        /// <returns>return -1 on error, 0 no device in DFU mode, 1 device in DFU mode</returns>
        private int check_device_DFU_mode()
        {
            // Runs the bundled DFU tool with "-c --de 0" and a newline on stdin, then collects
            // stdout until the text mentions "Device" or the process has exited. It sends a second
            // newline, waits 100 ms and kills the process if it is still running. The result comes
            // only from substrings of the output: "0 Device" gives 0, "1 Device" gives 1, anything
            // else gives -1.
            String output_buf = "";
            using (Process process = new Process())
            {
                process.StartInfo.FileName = @"Resources\DFU\DfuSeCommand.exe";
                process.StartInfo.Arguments = "-c --de 0";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.CreateNoWindow = true;
                process.Start();
                process.StandardInput.Write("\n");
                while (true)
                {
                    // ReadToEnd blocks until the tool closes its output, so in practice this loop
                    // gets all of the text in one pass.
                    output_buf = output_buf + process.StandardOutput.ReadToEnd();
                    if (output_buf.Contains("Device")) // found device message
                    {
                        break;
                    }
                    if (process.HasExited)
                    {
                        break;
                    }
                }
                process.StandardInput.Write("\n");
                Thread.Sleep(100);
                if (!process.HasExited) process.Kill();
            }

            // "0 Device" is tested before "1 Device", so output holding both substrings yields 0.
            if (output_buf.Contains("0 Device"))
                return 0;
            else if (output_buf.Contains("1 Device"))
                return 1;
            else
                return -1;
        }
        /// <summary>
        /// Run the DFU command line tool to flash the selected firmware
        /// </summary>
        /// <param name="dfuFilePath">Selected firmware file path</param>
        private async void firmware_download(string dfuFilePath)
        {
            // Reused for the progress dialog and for the result dialog shown afterwards.
            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
                ColorScheme = MetroDialogColorScheme.Theme,
                AnimateShow = false,
                AnimateHide = true
            };

            // The progress dialog is shown without a cancel button and made indeterminate, because
            // the tool gives no progress that the code reads.
            ProgressDialogController controller = await this.ShowProgressAsync("Please wait", "Found device in DFU mode.\nUpgrading device firmware to "+Path.GetFileName(dfuFilePath)+"...", false, mySettings);
            controller.SetIndeterminate();

            using (Process process = new Process())
            {
               
                process.StartInfo.FileName =  @"Resources\DFU\DfuSeCommand.exe";
                // The file path is wrapped in quotes so that a path with spaces reaches the tool
                // as one argument.
                process.StartInfo.Arguments = "-c --de 0 -d --fn \"" + dfuFilePath + "\"";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.RedirectStandardInput = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.CreateNoWindow = true; //Do not create the black window
                process.Start();
                process.StandardInput.Write("\n");
                String output = ""; 
                while (!process.HasExited)
                {
                    // Each ReadToEndAsync returns when the output closes; later reads add nothing.
                    // Success is judged by the word "successful" in that text.
                    output += await process.StandardOutput.ReadToEndAsync();
                }
                // The dialog closes before the result is judged, so the success or failure message
                // replaces it on screen.
                await controller.CloseAsync();
                if (output.Contains("successful"))
                {
                    show_message_dialog_2("Successful!", "Current firmware upgraded to " + Path.GetFileName(dfuFilePath) + "\n\nPress and hold POWER button for 10 seconds then release to power off device. After that, press POWER again to reboot.", MessageDialogStyle.Affirmative, mySettings);
                }
                else
                {
                    show_message_dialog_2("Firmware might not upgraded.", "Press and hold POWER button for 10 seconds then release to power off device. After that, press POWER again to reboot then check firmware version displayed on your device to confirm. \n\nPlease check your USB cable and retry the upgrade routine if necessary or contact us for support phone:1-800-555-0100 email:support@vendor.example", MessageDialogStyle.Affirmative, mySettings);
                }
                Thread.Sleep(100);
                if (!process.HasExited) process.Kill();
            }

           
           
         }

        /// <summary>
        /// Imports a CSV file into the selected client's local file list. The first line is treated
        /// as a header: if it contains "raw" in any case the rows are parsed in raw mode 'r',
        /// otherwise in filtered mode 'f'. Each later line is parsed as DEVICETYPE.F950 with the
        /// current validation profile, and only lines that parse are kept. Size still counts the
        /// length of every data line plus 1: two lines of 40 and 42 characters give Size 83. Any
        /// failure, including having no selected client, shows a status message instead.
        /// </summary>
        private void Files_open_button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Comma-separated values file (*.csv)|*.csv";
            if (openFileDialog.ShowDialog() == true)
            {
                F9xFile file = new F9xFile(Path.GetFileName(openFileDialog.FileName), 0);
                try
                {
                    using (StreamReader sr = new StreamReader(openFileDialog.FileName))
                    {
                        //Skip the header lines
                        string line = sr.ReadLine();
                        char mode = 'r'; // raw mode default
                        if (line.IndexOf("raw", StringComparison.OrdinalIgnoreCase) < 0 )
                            mode = 'f'; // filtered mode

                        while (!sr.EndOfStream)
                        {
                            SingleMeasurement m = new SingleMeasurement();
                            line = sr.ReadLine();
                           
                            if (m.parse(line, DEVICETYPE.F950, Setting_window.current_profile, mode))
                                file.measures.Add(m);
                            file.Size += line.Length;
                        }
                        file.Size += 1;
                        selectingClient.local_files.Add(file);
                    }
                }
                catch (Exception ex)
                {
                    print_bottom_message("Error: can't open file!");
                }
            }
        }
        /// <summary>
        /// Used to apply validation profile after changing the profile setting
        /// </summary>
        private void revalidate_datagrid() {
            // Validation rewrites fields of the existing measurements rather than changing either
            // collection, so each grid needs Items.Refresh to show the new values. A null
            // ItemsSource, when no file or client has been shown, is skipped, but the refresh
            // still runs.
            ObservableCollection<SingleMeasurement>  measureCollection = (ObservableCollection<SingleMeasurement>)triggerModeMeasure_DG.measure_DG.ItemsSource;
            if (measureCollection != null) {
                foreach (SingleMeasurement s in measureCollection) {
                    SingleMeasurement.validate(s, Setting_window.current_profile);
                }
            }
            triggerModeMeasure_DG.measure_DG.Items.Refresh();

            measureCollection = (ObservableCollection<SingleMeasurement>)fileMenu.measure_local_DG.measure_DG.ItemsSource;
            if (measureCollection != null) {
                foreach (SingleMeasurement s in measureCollection) {
                    SingleMeasurement.validate(s, Setting_window.current_profile);
                }
            }
            fileMenu.measure_local_DG.measure_DG.Items.Refresh();
        }

        /// <summary>
        /// Turning the profile off hides the validation columns and sets the shared profile to
        /// null, so later imports and revalidations run without one. The existing values are not
        /// recomputed here.
        /// </summary>
        private void Apply_validation_profile_CB_Unchecked(object sender, RoutedEventArgs e)
        {
            triggerModeMeasure_DG.set_validation_visibility(Visibility.Collapsed);
            fileMenu.measure_local_DG.set_validation_visibility(Visibility.Collapsed);
            Setting_window.current_profile = null;
        }

        private void Apply_validation_profile_CB_Checked(object sender, RoutedEventArgs e)
        {
            triggerModeMeasure_DG.set_validation_visibility(Visibility.Visible);
            fileMenu.measure_local_DG.set_validation_visibility(Visibility.Visible);
            // The profile comes from the selection in the settings dropdown and is applied at once
            // to both grids through revalidate_datagrid.
            Setting_window.current_profile = (ValidationProfile)setting_window.profile_name_menu.SelectedItem;
            revalidate_datagrid();
        }
        /// <summary>
        /// The measurement mode changes only through this text command sent to the device; this
        /// handler and Cont_RB_Checked both send to selectingClient.
        /// </summary>
        private void Trig_RB_Checked(object sender, RoutedEventArgs e)
        {
            selectingClient.submitPacket("@set measure_trig\n");
        }

        private void Cont_RB_Checked(object sender, RoutedEventArgs e)
        {
            selectingClient.submitPacket("@set measure_cont\n");
        }
        /// <summary>
        /// Device auto discover switch
        /// </summary>
        private void discover_on()
        {
            // Runs through Dispatcher.Invoke because it touches XAML controls and is reached from
            // the UI thread. Resetting moreScan to 3 gives three scan rounds each time discovery
            // is switched on. Setting IsChecked to true while it is already true raises no Checked
            // event, so this does not recurse through search_switch_Checked.
            Dispatcher.Invoke(new Action(
                       () => {
                           spin_PB.Visibility = Visibility.Visible;
                           search_switch.Content = "Searching...";
                           ScanDeviceTimer.Enabled = true;
                           search_switch.IsChecked = true;
                           moreScan = 3;
                       }
                   ));
        }

        /// <summary>
        /// Called from Scan_device_event on a timer thread as well as from the switch, hence the
        /// Invoke. Disabling the timer stops any further rounds even if moreScan is still above
        /// zero.
        /// </summary>
        private void discover_off()
        {
            Dispatcher.Invoke(new Action(
                       () => {
                           ScanDeviceTimer.Enabled = false;
                           search_switch.Content = "Connection";
                           search_switch.IsChecked = false;
                           spin_PB.Visibility = Visibility.Hidden;
                       }
                   ));
        }

        /// <summary>
        /// Every handler is attached before initConnection, so events raised while the connection
        /// is being set up are not missed.
        /// </summary>
        private void subcribe_client(ControllerClient cc)
        {
            cc.RaiseClientConnected += new ControllerClient.clientConnected(OnClientConnected);
            cc.RaiseClientConnectionFailed += new ControllerClient.clientConnectionFailed(OnClientConnectionFailed);
            cc.RaiseClientDisconnected += new ControllerClient.clientDisconnected(OnClientDisconnected);
            cc.RaiseClientMenuUpdated += new ControllerClient.clientMenuUpdated(OnClientMenuUpdated);
            cc.RaiseClientDataGridFileUpdated += new ControllerClient.clientDataGridFileUpdated(OnClientDataGridFileUpdated);
            cc.RaiseClientDataGridCurrentFileUpdated += new ControllerClient.clientDataGridCurrentFileUpdated(OnClientDataGridCurrentFileUpdated);
            cc.RaiseClientMeasureModeUpdated += new ControllerClient.clientMeasureModeUpdated(onClientMeasureModeUpdated);
            cc.RaiseClientTriggerModeDataUpdated += new ControllerClient.clientTriggerModeDataUpdated(onClientTriggerModeDataUpdated);
            cc.RaiseClientContinuousModeDataUpdated += new ControllerClient.clientContinuousModeDataUpdated(onClientContinuousModeDataUpdated);
            cc.RaiseClientMessage += new ControllerClient.clientMessage(onClientMessage);
            cc.initConnection();
        }

       //---------------Plot related functions --- should not need to change ----------------------------------//
        private void zoomx_cb_Unchecked(Object sender, RoutedEventArgs e)
        {
            main_plot.XZoomEnable(false);
        }

        private void zoomx_cb_checked(Object sender, RoutedEventArgs e)
        {
            main_plot.XZoomEnable(true);
        }

        private void zoomy_cb_Unchecked(Object sender, RoutedEventArgs e)
        {
            main_plot.YZoomEnable(false);
        }

        private void zoomy_cb_checked(Object sender, RoutedEventArgs e)
        {
            main_plot.YZoomEnable(true);
        }

        private void solid_cb_Unchecked(Object sender, RoutedEventArgs e)
        {
        }

        private void solid_cb_checked(Object sender, RoutedEventArgs e)
        {
        }
        /// <summary>
        /// The Contains check keeps a client from being added twice. The client's menu is a WPF
        /// control and is created inside Invoke on the UI thread, before start_client runs, because
        /// later handlers read c.menu. For DEVICETYPE.F900 the files button is disabled.
        /// </summary>
        private void OnClientConnected(ControllerClient c)
        {
            if (!client_list.Contains(c))
            {
                client_list.Add(c);
                client_list_str.Add(c.ClientID);
                Dispatcher.Invoke(new Action(
                           () => {
                               dev_listBox.Items.Refresh();
                               c.menu = new clientMenu(c.ClientID);
                               center_bgImage.Opacity = 0.2;

                               if (c.deviceType == DEVICETYPE.F900) { // add support for F-900 series
                                   c.menu.files_button.IsEnabled = false;
                               }
                           }
                ));
                c.start_client();
                print_bottom_message("Device connected!");
            }
        }

        private void OnClientDisconnected(ControllerClient c)
        {
            // Removing the device from its manager's list, by connection type, drops it from what
            // the manager holds.
            client_list_str.Remove(c.ClientID);
            if(c.ConnectionType == ControllerClient.CONNECTIONTYPE.USBHID)
                usb_hid_man.HidDeviceList.Remove(c.HidDev);
            else
                serial_port_man.SerialDeviceList.Remove(c.COMDev);


            // BeginInvoke queues the UI clean-up without waiting, so client_list.Remove and the
            // status message below can run before it. The clean-up closes the client's control
            // screen if it is open, clears every panel, unbinds the file grids and locks the
            // custom command box.
            Dispatcher.BeginInvoke(new Action(
                           () =>
                           {
                               if (c.menu.controls_button.IsChecked.Value)
                               {
                                   c.menu.controlScreen.Close();
                               }
                               remove_client_displays();
                               dev_listBox.Items.Refresh();
                               fileMenu.file_DG_local.ItemsSource = null;
                               fileMenu.file_DG_remote.ItemsSource = null;
                               fileMenu.file_DG_local.ItemsSource = null;
                               custom_cmd_expander.IsExpanded = false;
                               custom_cmd_expander.IsEnabled = false ;
                               // A gone device stops being the selected one, so the worker and
                               // the commands no longer act on it.
                               if (c.Equals(selectingClient))
                               {
                                   selectingClient = null;
                                   setting_window.init_mode(null);
                               }
                           }
                ));
            client_list.Remove(c);
            print_bottom_message("Device disconnected!");
        }

        /// <summary>
        /// Only the device manager's list is touched, since a failed client was never added to
        /// client_list. Any connection that is not USB HID is reported as Bluetooth.
        /// </summary>
        private void OnClientConnectionFailed(ControllerClient c)
        {

            if (c.ConnectionType == ControllerClient.CONNECTIONTYPE.USBHID)
            {
                usb_hid_man.HidDeviceList.Remove(c.HidDev);
                print_bottom_message("USB Device connection failed!");
            }
            else
            {
                serial_port_man.SerialDeviceList.Remove(c.COMDev);
                print_bottom_message("Bluetooth Device connection failed!");
            }

        }

        /// <summary>
        /// Chooses what to show from the selected client's measure mode. CONTINUOUS shows or hides
        /// the plot group and always hides the trigger grid. TRIGGER always hides the plot group
        /// and shows or hides the grid. IDLE shows or hides only the plot group. On enable, the
        /// series for the checked radio button is put back into the plot, with CO2 as the fallback.
        /// </summary>
        private void toogle_graph(Boolean enable)
        {
            if (selectingClient != null)
            {
                Visibility v = enable ? Visibility.Visible : Visibility.Collapsed;

                if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.CONTINUOUS)
                {
                    main_plot_display(v);
                    triggerModeMeasure_DG.Visibility = Visibility.Collapsed;
                }
                else if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.TRIGGER)
                {
                    main_plot_display(Visibility.Collapsed);
                    triggerModeMeasure_DG.Visibility = v;
                }
                else if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.IDLE)
                {
                    main_plot_display(v);
                }
                if (enable)
                {
                    if (C2H4_RB.IsChecked == true)
                        add_c2h4_graph();
                    else if (O2_RB.IsChecked == true)
                        add_O2_graph();
                    else
                        add_co2_graph();
                }
            }
        }

        /// <summary>
        /// Shows or hides the file menu and, on enable, asks the device for its file list.
        /// </summary>
        private void toogle_files(Boolean enable)
        {
            if (selectingClient != null)
            {
                Visibility v = enable ? Visibility.Visible : Visibility.Collapsed;
                // IndexOf must find fileMenu in main_stackpanel, which holds only after
                // display_clientMenu has run for the selected client.
                main_stackpanel.Children[main_stackpanel.Children.IndexOf(fileMenu)].Visibility = v;
            }
            if (enable)
            {
                selectingClient.start_file_list();
            }
        }

        private void toogle_calibration(Boolean enable)
        {
            Visibility v = enable ? Visibility.Visible : Visibility.Collapsed;
            // Same rule as toogle_files: cal_menu has to be in main_stackpanel, which
            // add_calibration_menu ensures.
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(cal_menu)].Visibility = v;
        }

        /// <summary>
        /// Dispatches on a substring of the toggle button's Name and acts on selectingClient, not
        /// on the client c that raised the event. The "controls" and "files" branches do nothing
        /// when no client is selected.
        /// </summary>
        private void OnClientMenuUpdated(ControllerClient c, System.Windows.Controls.Primitives.ToggleButton tb)
        {
            if (tb.Name.Contains("controls"))
            {
                if (selectingClient != null)
                {
                    if (tb.IsChecked.Value)
                        selectingClient.menu.show_controls();
                    else
                        selectingClient.menu.hide_controls();

                }
            }
            else if (tb.Name.Contains("files"))
            {
                if (selectingClient != null)
                {
                    toogle_files(tb.IsChecked.Value);
                }
            }
            else if (tb.Name.Contains("graph"))
            {
                toogle_graph(tb.IsChecked.Value);
            }
            else if(tb.Name.Contains("calibration"))
            {
                toogle_calibration(tb.IsChecked.Value);
            }
        }

        /// <summary>
        /// Only updates from the selected client are applied; file entries from other clients are
        /// dropped here. The list is scanned backwards so that RemoveAt does not shift entries not
        /// yet checked. For example, [a, b, a] with a new "a" removes index 2, then index 0,
        /// leaving [b], and then appends the new one: [b, a].
        /// </summary>
        private void OnClientDataGridFileUpdated(ControllerClient c,File_Data f)
        {
            if (selectingClient != null)
            {
                if (selectingClient.Equals(c))
                {
                    Dispatcher.Invoke(new Action(
                            () =>
                            {
                                // we don't want duplicate files when refresh
                                for (int i = c.files_data_list.Count; i > 0; i--)
                                {
                                    if (c.files_data_list[i - 1].Name.Equals(f.Name))
                                    {
                                        c.files_data_list.RemoveAt(i - 1);
                                    }
                                }
                                c.files_data_list.Add(f);
                            }
                    ));
                }
            }

        }

        private void OnClientDataGridCurrentFileUpdated(ControllerClient c, String f)
        {
            if (selectingClient != null)
            {
                if (selectingClient.Equals(c))
                {
                    Dispatcher.Invoke(new Action(
                             () =>
                             {
                                 // Shows the name of the file the selected device reports as
                                 // current.
                                 fileMenu.current_remote_file_lb.Text = "File selected : " + f.ToString();
                             }
                     ));
                }
            }
        }
        
        /// <summary>
        /// Switches panels only if c's graphs button is checked. CONTINUOUS shows the plot group,
        /// and every other mode, IDLE included, shows the trigger grid instead. The shared panels
        /// are changed whichever client raised the event.
        /// </summary>
        private void onClientMeasureModeUpdated(ControllerClient c, MEASUREMODE m)
        {
            Dispatcher.Invoke(new Action(
                             () =>
                             {

                                 if (c.menu != null)
                                 if (c.menu.graphs_button.IsChecked.Value)
                                 {
                                     if (m == MEASUREMODE.CONTINUOUS)
                                     {
                                         main_plot_display(Visibility.Visible);
                                         triggerModeMeasure_DG.Visibility = Visibility.Collapsed;
                                     }
                                     else
                                     {
                                         main_plot_display(Visibility.Collapsed);
                                         triggerModeMeasure_DG.Visibility = Visibility.Visible;
                                     }
                                 }
                             }
                     ));
        }

        /// <summary>
        /// A trigger sample counts as new when its time of day, as a string, differs from the last
        /// stored sample; the first sample is always new. For example, a last sample at 10:15:02
        /// and an incoming one also at 10:15:02 is treated as a repeat and dropped. A new sample is
        /// copied into the list, its Raw text is added to the file's raw, and it is appended to the
        /// file on disk.
        /// </summary>
        private void onClientTriggerModeDataUpdated(ControllerClient c,SingleMeasurement m)
        {
            Boolean new_sample = false;
            Dispatcher.Invoke(new Action(
                             () =>
                             {
                                 if (c.current_trigger_measure_file.measures.Count > 0)
                                 {
                                     SingleMeasurement last = c.current_trigger_measure_file.measures[c.current_trigger_measure_file.measures.Count-1];
                                     if (!last.Time.TimeOfDay.ToString().Equals(m.Time.TimeOfDay.ToString()))
                                     {
                                         new_sample = true;
                                     }
                                 }
                                 else
                                     new_sample = true;

                                 if (new_sample)
                                 {
                                     c.current_trigger_measure_file.measures.Add(new SingleMeasurement(m));
                                     c.current_trigger_measure_file.raw += m.Raw;
                                     WriteFileAsync(c.current_trigger_measure_file.path, c.current_trigger_measure_file.Name, m.Raw, true);
                                 }
                             }
                     ));
        }
      
        /// <summary>
        /// Update continuous mode
        /// </summary>
        private void onClientContinuousModeDataUpdated(ControllerClient c,SingleMeasurement m)
        {

            // Redraws the plot on every continuous sample, whichever client sent it, because the
            // series it shows may have changed.
            main_plot.plot_wiew.InvalidatePlot(true);


            c.current_continuous_measure_file.measures.Add(new SingleMeasurement(m));
            // Writes in batches: when the count reaches 30, measures 20 to 29 are joined and
            // appended in one call.
            if (c.current_continuous_measure_file.measures.Count % writeInterval == 0)
            {
                int num = c.current_continuous_measure_file.measures.Count;
                String raws = "";
                for (int i = num - writeInterval; i < num; i++)
                    raws += c.current_continuous_measure_file.measures[i].Raw;
                WriteFileAsync(c.current_continuous_measure_file.path, c.current_continuous_measure_file.Name, raws, true);
            }

            // Removes at most one oldest point per series per sample, so after window_max_point is
            // lowered a longer series shrinks only gradually.
            if (c.CO2_series.Points.Count > window_max_point) c.CO2_series.Points.RemoveAt(0);
            if (c.C2H4_series.Points.Count > window_max_point) c.C2H4_series.Points.RemoveAt(0);
            if (c.O2_series.Points.Count > window_max_point) c.O2_series.Points.RemoveAt(0);
            if (c.current_continuous_measure_file.measures.Count >= continuousPointResetThreshold)
            {
                c.current_continuous_measure_file.measures.Clear();
                c.current_continuous_measure_file.raw = String.Empty;
                c.current_continuous_measure_file.Size = 0;
            }
        }

        private void onClientMessage(ControllerClient c, String msg, Boolean showID)
        {
            // Messages flagged without an ID are not shown anywhere; flagged ones are prefixed
            // with the client's ID.
            if (showID)
            print_bottom_message(c.ClientID+":"+msg);
        }

        //BackgroundWorker to update graph and measures display
        private void bw_DoWork(object sender, DoWorkEventArgs e)
        {
            // Wakes about once a second. Invoke runs the UI work synchronously, so the next sleep
            // starts only after it finishes. Zero or span calibration steps only while the
            // client's calibration toggle is checked, and because starting one process disables
            // the other's tab, at most one of them runs.
            while (!e.Cancel)
            {
                try
                {
                    Thread.Sleep(1000);
                    if (selectingClient != null)
                    {
                        Dispatcher.Invoke(new Action(
                                () =>
                                {
                                    // A disconnect may have cleared the selection since the check above.
                                    if (selectingClient == null) return;
                                    update_measures(selectingClient);
                                    if(selectingClient.menu.calibration_button.IsChecked.Value)
                                    {
                                        if (cal_menu.zero_tab.IsEnabled) zero_calibration_task();
                                        if (cal_menu.span_tab.IsEnabled) span_calibration_task();
                                    }
                                }
                        ));
                    }
                }
                catch (TaskCanceledException ex)
                {
                    // Waits a second and keeps looping; any other exception leaves DoWork and ends
                    // this worker.
                    Thread.Sleep(1000);
                }
            }
            
        }

        //---------------Plotting related functions END ----------------------------------//

        /// <summary>
        /// Scan_device_task_scheduler
        /// </summary>
        /// <param name="interval">Set discover interval in milliseconds</param>
        private void Scan_device_task_scheduler(int interval)
        {
            // Elapsed is subscribed once here; calling this method again would subscribe the
            // handler a second time.
            ScanDeviceTimer.Elapsed += Scan_device_event;
            ScanDeviceTimer.Interval = interval;
            ScanDeviceTimer.Enabled = false;
        }
        //Auto discover COM ouside the main thread
        private void Scan_device_event(Object source, ElapsedEventArgs e)
        {
            // The timer is disabled first so a slow scan is not overlapped by the next tick on
            // another thread. Each manager reports through new_dev_count how many devices its scan
            // found, and these are taken as the last entries of its list, walked from the end. For
            // example, a HID list of 3 with 2 new wraps entries 2 and 1. When moreScan reaches 0,
            // discovery stops and, if nothing is connected, the user is told to connect a device.
            ScanDeviceTimer.Enabled = false;
            // The HID manager is scanned once for each of two argument pairs before its new
            // devices are collected.
            usb_hid_man.scan(0x483,0x9502);
            usb_hid_man.scan(0x483,0x5720);
            int j = usb_hid_man.HidDeviceList.Count - 1;
            while (usb_hid_man.new_dev_count > 0)
            {
                ControllerClient c = new ControllerClient(usb_hid_man.HidDeviceList[j]);
                j--;
                usb_hid_man.new_dev_count--;
                subcribe_client(c);
                print_bottom_message("Found USB devices: " + c.HidDev.device.ProductName);
                print_bottom_message("Initiating connection...");

            }

            serial_port_man.scan();
             j = serial_port_man.SerialDeviceList.Count - 1;
            while (serial_port_man.new_dev_count > 0)
            {
                ControllerClient c = new ControllerClient(serial_port_man.SerialDeviceList[j]);
                j--;
                serial_port_man.new_dev_count--;
                subcribe_client(c);
                print_bottom_message("Found COM Bluetooth device: " + c.COMDev.portname);
                print_bottom_message("Initiating connection...");
            }
            moreScan--;
            if (moreScan > 0)
                ScanDeviceTimer.Enabled = true;
            else
            {
                discover_off();
                if(client_list.Count == 0)
                {
                    print_bottom_message("No device found...");
                    print_bottom_message("Please connect to device via USB or Bluetooth (requires pairing) and try again.");
                }
            }

        }

        /// <summary>
        /// Linear search by ClientID; returns null when no connected client has that name.
        /// </summary>
        private ControllerClient get_client(String name)
        {
            foreach (ControllerClient c in client_list)
                if (name.Equals(c.ClientID))
                    return c;
            return null;
        }

        /// <summary>
        /// Selecting a device rebuilds the whole centre area for it. Panels are cleared and
        /// re-added, controls are adjusted to the device type, and calibration and control screens
        /// are set up for it. DEVICETYPE.F920 hides the C2H4 option, and DEVICETYPE.F900 disables
        /// the settings flyout and the firmware upgrade button.
        /// </summary>
        private void dev_listBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if(((ListBox)sender).SelectedItem != null)
            {
                ControllerClient c = get_client(((ListBox)sender).SelectedItem.ToString());
                selectingClient = c;
                // A name no longer in client_list gives null; init_mode(null) then disables the
                // mode buttons, whose handlers send to selectingClient.
                setting_window.init_mode(c);
                if (c != null)
                {
                    remove_client_displays();
                    display_clientMenu(c);
                    custom_cmd_expander.IsEnabled = true;
                    if(selectingClient.deviceType == DEVICETYPE.F920)
                    {
                        C2H4_RB.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        C2H4_RB.Visibility = Visibility.Visible;
                    }

                    if (c.deviceType == DEVICETYPE.F900)
                    {
                        flyout_stackpanel.IsEnabled = false;
                        help_menu.upgrade_fw_dropdown_button.IsEnabled = false;
                    }
                    else
                    {
                        flyout_stackpanel.IsEnabled = true;
                        help_menu.upgrade_fw_dropdown_button.IsEnabled = true;
                    }
                        

                    cal_menu.initSensorList(c.deviceType);
                    c.menu.controlScreen.initButton(c.deviceType);

                    // The add_display methods add every panel collapsed, so each toggle the client
                    // had on is applied again here to restore what it showed.
                    if (selectingClient.menu.graphs_button.IsChecked.Value)
                    {
                        toogle_graph(selectingClient.menu.graphs_button.IsChecked.Value);
                    }

                    if (selectingClient.menu.files_button.IsChecked.Value)
                    {
                        toogle_files(selectingClient.menu.files_button.IsChecked.Value);
                    }

                    if (selectingClient.menu.calibration_button.IsChecked.Value)
                    {
                        toogle_calibration(selectingClient.menu.calibration_button.IsChecked.Value);
                    }
                }
            }

        }

        /// <summary>
        /// Creates the client's label panel on first use and fills it from the latest measurement.
        /// A DEVICETYPE.F920 shows its C2H4 label as SENSORTYPE.NONE with 0.
        /// </summary>
        private void update_measures(ControllerClient c)
        {
            if (c.Measures == null)
                c.Measures = new DisplayMeasure();
            if (c.deviceType != DEVICETYPE.F920)
                DisplayMeasure.set_label_display(c.Measures.c2h4_lb, SENSORTYPE.C2H4, c.currentMeasurement.C2H4);
            else
                DisplayMeasure.set_label_display(c.Measures.c2h4_lb, SENSORTYPE.NONE, 0);
            
            DisplayMeasure.set_label_display(c.Measures.co2_lb, SENSORTYPE.CO2, c.currentMeasurement.CO2);
            DisplayMeasure.set_label_display(c.Measures.o2_lb, SENSORTYPE.O2, c.currentMeasurement.O2);
            DisplayMeasure.set_label_display(c.Measures.temp_lb, SENSORTYPE.TEMPERATURE, c.currentMeasurement.Temperature);
            DisplayMeasure.set_label_display(c.Measures.rh_lb, SENSORTYPE.RH, c.currentMeasurement.RH);
            DisplayMeasure.set_label_display(c.Measures.flow_lb, SENSORTYPE.FLOW, c.currentMeasurement.Flow);
            DisplayMeasure.set_label_display(c.Measures.measureMode_lb, c.currentMeasurement.measureMode);
        }


        /// <summary>
        /// Puts the selected client's CO2 series into the shared plot with a darker text colour
        /// while the device is active than while it is idle, then invalidates both the view and its
        /// model so the change is drawn.
        /// </summary>
        private void add_co2_graph()
        {
            if (selectingClient != null)
            {
                main_plot.addSeries(selectingClient.CO2_series, "Carbon Dioxide Monitor Graph", SENSORTYPE.CO2);
                if (selectingClient != null)
                {
                    if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.IDLE)
                        main_plot.plot_wiew.Model.TextColor = OxyColors.MidnightBlue;
                    else
                        main_plot.plot_wiew.Model.TextColor = OxyColors.DarkBlue;
                }
                main_plot.plot_wiew.InvalidatePlot(true);
                main_plot.plot_wiew.Model.InvalidatePlot(true);
            }
        }
        /// <summary>
        /// Same steps as add_co2_graph, using the O2 series.
        /// </summary>
        private void add_O2_graph()
        {
            if (selectingClient != null)
            {
                
                main_plot.addSeries(selectingClient.O2_series, "Oxygen Monitor Graph", SENSORTYPE.O2);
                
                if (selectingClient != null)
                {
                    if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.IDLE)
                        main_plot.plot_wiew.Model.TextColor = OxyColors.MidnightBlue;
                    else
                        main_plot.plot_wiew.Model.TextColor = OxyColors.DarkBlue;
                }
                main_plot.plot_wiew.InvalidatePlot(true);
                main_plot.plot_wiew.Model.InvalidatePlot(true);
            }
         
        }
        /// <summary>
        /// Same steps as add_co2_graph, using the C2H4 series.
        /// </summary>
        private void add_c2h4_graph()
        {
            if (selectingClient != null)
            {
               
                main_plot.addSeries(selectingClient.C2H4_series, "Ethylene Monitor Graph", SENSORTYPE.C2H4);
                
                if (selectingClient != null)
                {
                    if (selectingClient.currentMeasurement.measureMode == MEASUREMODE.IDLE)
                        main_plot.plot_wiew.Model.TextColor = OxyColors.MidnightBlue;
                    else
                        main_plot.plot_wiew.Model.TextColor = OxyColors.DarkBlue;
                }
                main_plot.plot_wiew.InvalidatePlot(true);
                main_plot.plot_wiew.Model.InvalidatePlot(true);
            }
           
        }

        private void CO2_Checked(Object sender, RoutedEventArgs e)
        {
            add_co2_graph();
        }

        private void O2_Checked(Object sender, RoutedEventArgs e)
        {
            add_O2_graph();
        }

        private void C2H4_Checked(Object sender, RoutedEventArgs e)
        {
            add_c2h4_graph();
        }

        private void polling_interval_changed(Object sender, RoutedEventArgs e)
        {
            if (selectingClient != null)
            {
                // Seconds become milliseconds: a spinner value of 5 sets pingTimer.Interval to
                // 5000. The plot is then reset, and nothing changes while no client is selected.
                int i = (int)((NumericUpDown)sender).Value.Value * 1000;
                selectingClient.pingTimer.Interval = i;
                main_plot.plotReset();
            }
        }
        private void windowMaxPoint_value_changed(Object sender, RoutedEventArgs e)
        {
           // Only the limit is stored; existing series are trimmed on later continuous samples.
           window_max_point = (int)windowMaxPoints.Value.Value;
        }


        /// <summary>
        /// The order of the add calls sets the top-to-bottom order in main_stackpanel: files menu,
        /// trigger grid, plot control row, measurement labels, plot, then calibration menu. Each
        /// panel is added collapsed.
        /// </summary>
        private void display_clientMenu(ControllerClient c)
        {
            client_menu_dockpanel.Children.Add(c.menu);
            add_files_menu(c);
            add_display_file_trigger_measure(c);
            add_display_plot_RB(c);
            add_display_measures(c);
            add_display_plots(c);
            add_calibration_menu();
        }

        private void remove_client_displays()
        {
            // Clearing detaches the shared controls, such as main_plot, cal_menu and fileMenu, so
            // they can be added again; a WPF element can have only one parent at a time.
            main_stackpanel.Children.Clear();
            client_menu_dockpanel.Children.Clear();
        }

        private void add_display_plots(ControllerClient c)
        {
            main_stackpanel.Children.Add(main_plot);
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(main_plot)].Visibility = Visibility.Collapsed;
            main_scrollViewer.ScrollToTop();
        }
        /// <summary>
        /// Add calibration menu
        /// </summary>
        private void add_calibration_menu()
        {
            main_stackpanel.Children.Add(cal_menu);
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(cal_menu)].Visibility = Visibility.Collapsed;
        }
        private void add_display_measures(ControllerClient c)
        {
            // update_measures creates c.Measures when it is null, so it has to run before that
            // panel is added below.
            update_measures(c);

            main_stackpanel.Children.Add(c.Measures);

            main_stackpanel.Children[main_stackpanel.Children.IndexOf(c.Measures)].Visibility = Visibility.Collapsed;
        }

        private void add_display_plot_RB(ControllerClient c)
        {
            // The row is emptied before refilling so its shared controls are not added twice. The
            // C2H4 button is left out for DEVICETYPE.F920.
            Plot_RB_Stackpanel.Children.RemoveRange(0, Plot_RB_Stackpanel.Children.Count);
            Plot_RB_Stackpanel.Children.Add(zoomx_cb);
            Plot_RB_Stackpanel.Children.Add(zoomy_cb);
            Plot_RB_Stackpanel.Children.Add(Interval_lb);
            Plot_RB_Stackpanel.Children.Add(PollInterval);
            Plot_RB_Stackpanel.Children.Add(windowMaxPoints_lb);
            Plot_RB_Stackpanel.Children.Add(windowMaxPoints);

            Plot_RB_Stackpanel.Children.Add(CO2_RB);
            Plot_RB_Stackpanel.Children.Add(O2_RB);
            if(c.deviceType != DEVICETYPE.F920)
            {
                Plot_RB_Stackpanel.Children.Add(C2H4_RB);
            }
            main_stackpanel.Children.Add(Plot_RB_Stackpanel);
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(Plot_RB_Stackpanel)].Visibility = Visibility.Collapsed;
        }

        private void add_display_file_trigger_measure(ControllerClient c)
        {
            // revalidate_datagrid casts this ItemsSource to
            // ObservableCollection<SingleMeasurement>, so the client's trigger measures must be of
            // that type.
            triggerModeMeasure_DG.measure_DG.ItemsSource = c.current_trigger_measure_file.measures;
            main_stackpanel.Children.Add(triggerModeMeasure_DG);
            triggerModeMeasure_DG.Visibility = Visibility.Collapsed;
        }

        private void add_files_menu(ControllerClient c)
        {
            // The Contains guard avoids adding fileMenu twice when this runs again before the
            // panel is cleared.
            if (!main_stackpanel.Children.Contains(fileMenu))
                main_stackpanel.Children.Add(fileMenu);

            fileMenu.file_DG_local.ItemsSource = c.local_files;
            fileMenu.file_DG_remote.ItemsSource = c.files_data_list;

            fileMenu.Visibility = Visibility.Collapsed;
            fileMenu.file_DG_local.ItemsSource = c.local_files;
        }

        private void hide_file_menu()
        {
            fileMenu.Visibility = Visibility.Collapsed;
        }

        private void main_plot_display(Visibility v)
        {
            // The plot, its control row and the selected client's measurement labels are shown or
            // hidden together. All three must already be children of main_stackpanel.
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(main_plot)].Visibility = v;
            main_stackpanel.Children[main_stackpanel.Children.IndexOf(Plot_RB_Stackpanel)].Visibility = v;
            if (selectingClient != null)
                main_stackpanel.Children[main_stackpanel.Children.IndexOf(selectingClient.Measures)].Visibility = v;
        }

        private void search_switch_Checked(object sender, RoutedEventArgs e)
        {
            discover_on();
        }

        private void search_switch_Unchecked(object sender, RoutedEventArgs e)
        {
            discover_off();
        }


        private void File_DG_local_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The chosen local file's measurements fill the detail grid under it. The grid is made
            // visible even when the selection is cleared and the file is null.
            F9xFile file = (F9xFile)((DataGrid)sender).SelectedItem;
            if(file != null)
            {
                fileMenu.measure_local_DG.measure_DG.ItemsSource = file.measures;
                fileMenu.measure_local_DG.header.Content = file.Name;// this is auto update to UI
            }
            if(fileMenu.measure_local_DG.Visibility != Visibility.Visible)
                fileMenu.measure_local_DG.Visibility = Visibility.Visible;
        }


        /// <summary>
        /// Before a download starts, the current file is refused while the device samples in
        /// continuous mode, a size under 90 is treated as empty and one over 500000 as too large.
        /// The method then polls every 500 ms. On lost packets it sends an ack and restarts the
        /// transfer. It stops on cancel, when progress reaches Size-1, when the ratio reaches 1, or
        /// when the client reports the transfer done. A non-empty result is added to the local
        /// files once, and end_file_transfer always runs.
        /// </summary>
        private async void DownloadFileProgressDialog()
        {
            File_Data df = (File_Data)fileMenu.file_DG_remote.SelectedItem;

            if (selectingClient != null && df != null)
            {
                if (df.Name.Equals(selectingClient.current_file_str)
                    && selectingClient.currentMeasurement.measureMode == MEASUREMODE.CONTINUOUS)
                    {
                        await this.ShowMessageAsync("Download File", "Can not download opened file while device is in continuous sampling mode!");
                        return;
                    }
                if (df.Size < 90)
                {
                    await this.ShowMessageAsync("Download File", "Data file is empty!");
                    return;
                }
                if (df.Size > 500000)
                {
                    await this.ShowMessageAsync("Download File", "Data file is too large for downloading!");
                    return;
                }
                    
                selectingClient.start_file_tranfer(df);
            }
            else
                return;
            // Kept for the whole transfer, as a disconnect clears selectingClient meanwhile.
            ControllerClient client = selectingClient;

            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
                NegativeButtonText = "Close now",
                AnimateShow = false,
                AnimateHide = false
            };
            ProgressDialogController controller = await this.ShowProgressAsync("Please wait...", "Downloading File from device.", false, mySettings);
            controller.SetIndeterminate();
            controller.SetCancelable(true);
            while (true)
            {
                // Fraction done, e.g. 250 of 1000 bytes gives 0.25 for the progress bar.
                double val = (double)client.file_tranfer_progress / df.Size;
                controller.SetMessage("Downloading: " + client.file_tranfer_progress + " bytes...");
                if(client.lost_packet > 0)
                {
                    client.submitPacket("@get ft_ack done\n");
                    await Task.Delay(500);
                    client.start_file_tranfer(df);
                }
                // With Size 1000, progress 999 is already enough to stop, because of the Size-1
                // test.
                if (controller.IsCanceled || client.file_tranfer_progress >= df.Size-1 || val >= 1 || client.file_tranfer_done == 1)
                    break;
                controller.SetProgress(val);
                await Task.Delay(500);
            }
            if (controller.IsCanceled)
            {
                // On cancel the same ack used for lost packets is sent to end the transfer.
                client.submitPacket("@get ft_ack done\n");
            }
            await controller.CloseAsync();
            if (client.temp_file.measures.Count > 0)
            {
                if(!client.local_files.Contains(client.temp_file))
                    client.local_files.Add(client.temp_file);
            }
            fileMenu.file_DG_local.Items.Refresh(); // auto update for non measures items
            client.end_file_transfer();
        }

        /// <summary>
        /// Saves the selected local file under a new name, replacing any existing file. It writes
        /// the header, then each measurement formatted for the device type of the client copied
        /// before the dialog opens.
        /// </summary>
        private void Files_save_button_Click(object sender, RoutedEventArgs e)
        {
            F9xFile File_to_save = (F9xFile)fileMenu.file_DG_local.SelectedItem;
            if (File_to_save == null)
                show_message_dialog("Save File", "Please select file for saving.");
            else
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Comma-separated values file (*.csv)|*.csv";
                saveFileDialog.FileName = File_to_save.Name;
                // Kept, as a disconnect clears selectingClient while the dialog is open.
                ControllerClient client = selectingClient;
                if (saveFileDialog.ShowDialog() == true)
                {
                    using (StreamWriter outputFile = new StreamWriter(saveFileDialog.FileName, false))
                    {
                        outputFile.Write(file_header_2);
                        for (int i = 0; i < File_to_save.measures.Count; i++)
                        {
                            outputFile.Write(File_to_save.measures[i].ToString(client.deviceType));
                        }
                    }
                    print_bottom_message("saved to " + saveFileDialog.FileName);
                }
            }
        }

        private void Files_clear_button_Click(object sender, RoutedEventArgs e)
        {
            clearRecord();
        }

        /// <summary>
        /// async void, so the button handler returns at once while the confirmation dialog waits.
        /// Only the in-memory trigger list is cleared; lines already appended to the file on disk
        /// stay.
        /// </summary>
        private async void clearRecord()
        {
            if (selectingClient != null)
            {
                MetroDialogSettings mySettings = new MetroDialogSettings()
                {
                    AnimateShow = false,
                    AnimateHide = true
                };
                // Kept, as a disconnect clears selectingClient while the dialog is open.
                ControllerClient client = selectingClient;
                var ret = await this.ShowMessageAsync("Clear Session", "CLEAR CURRENT MEASUREMENTS?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
                if (ret == MessageDialogResult.Affirmative)
                {
                    client.current_trigger_measure_file.measures.Clear();
                }
            }
        }

        private void Files_save_trigger_button_Click(object sender, RoutedEventArgs e)
        {
            if (selectingClient != null)
            {
                SaveFileDialog saveFileDialog = new SaveFileDialog();
                saveFileDialog.Filter = "Comma-separated values file (*.csv)|*.csv";
                // Starts with an empty name, unlike Files_save_button_Click, which suggests the
                // file's own name.
                saveFileDialog.FileName = "";
                // Kept, as a disconnect clears selectingClient while the dialog is open.
                ControllerClient client = selectingClient;
                if (saveFileDialog.ShowDialog() == true)
                {
                    using (StreamWriter outputFile = new StreamWriter(saveFileDialog.FileName, false))
                    {
                        outputFile.Write(file_header_2);
                        for (int i = 0; i < client.current_trigger_measure_file.measures.Count; i++)
                        {
                            outputFile.Write(client.current_trigger_measure_file.measures[i].ToString(client.deviceType));
                        }
                    }
                    print_bottom_message("saved to " + saveFileDialog.FileName);
                }
            }
        }
        private void Files_list_button_Click(object sender, RoutedEventArgs e)
        {
            // Asks the device to send its file list again; the results arrive through
            // OnClientDataGridFileUpdated.
            if (selectingClient != null)
                selectingClient.start_file_list();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        string _Status_textBlock_text;

        /// <summary>
        /// Bound to the status box through DataContext; every set raises PropertyChanged, even when
        /// the text is unchanged.
        /// </summary>
        public string Status_textBlock_text
        {
            get { return _Status_textBlock_text; }
            set
            {
                _Status_textBlock_text = value;
                RaisePropertyChanged("Status_textBlock_text");
            }
        }

        private void RaisePropertyChanged(string propName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propName));
        }


        private void about_button_Click(object sender, RoutedEventArgs e)
        {
            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
                ColorScheme = MetroDialogColorScheme.Accented,
                AnimateShow = false,
                AnimateHide = true
            };
            show_message_dialog_2("ABOUT", software_name +"\n"
                +software_version+"\n"
                +software_copyright+"\n"
                +software_address+"\n"
                +software_phone+"\n",MessageDialogStyle.Affirmative, mySettings);
        }

        private void Files_download_button_Click(object sender, RoutedEventArgs e)
        {
            File_Data File_to_download = (File_Data)fileMenu.file_DG_remote.SelectedItem;
            if (File_to_download == null)
                show_message_dialog("File Download", "Please select file for downloading.");
            else
                DownloadFileProgressDialog();
        }

        /// <summary>
        /// Appends or overwrites by path plus a backslash plus the name, creating the folder first
        /// if needed. Callers do not wait for the returned work, and write errors inside the try
        /// are ignored.
        /// </summary>
        public static async void WriteFileAsync(string path, string name, string text, bool append)
        {

            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            try
            {
                using (StreamWriter outputFile = new StreamWriter(path + @"\" + name, append))
                    await outputFile.WriteAsync(text);
            }
            catch (Exception ex)
            {

            }
        }

        /// <summary>
        /// No return 
        /// </summary>
        /// <param name="title">Title of the message dialog</param>
        /// <param name="msg">Messages of the message dialog.</param>
        private async void show_message_dialog(String title, String msg)
        {
            MetroDialogSettings mySettings = new MetroDialogSettings()
            {
                AnimateShow = false,
                AnimateHide = true
            };

            await this.ShowMessageAsync(title, msg, MessageDialogStyle.Affirmative, mySettings);
        }

        /// <summary>
        /// Same as show_message_dialog, but the caller chooses the button style and dialog
        /// settings.
        /// </summary>
        private async void show_message_dialog_2(String title, String msg, MessageDialogStyle style, MetroDialogSettings setting )
        {
            await this.ShowMessageAsync(title, msg, style, setting);
        }


        /// <summary>
        /// Method to update the bottom status text box
        /// use this method to report user activities
        /// </summary>
        /// <param name="message">Enter the message you want display on the box</param>
        private void print_bottom_message(String message)
        {
            // Newest message first: printing "A" and then "B" gives "B\nA\n". The whole history is
            // kept in one string.
            Status_textBlock_text = message+ "\n" + Status_textBlock_text;
        }

        private void Setting_Button_Click(object sender, RoutedEventArgs e)
        {
            // Flyout 0 is the settings panel; setting_window is put into it on the first open
            // only, and each click toggles it.
            var flyout = this.Flyouts.Items[0] as Flyout;
            if (flyout_stackpanel.Children.Count == 0)
                flyout_stackpanel.Children.Add(setting_window);
            flyout.IsOpen = !flyout.IsOpen;
        }

        /// <summary>
        /// For each connected client, COM ports are closed and the current continuous and trigger
        /// files are backed up when larger than 10000 and 1000 bytes. The application shuts down
        /// after that.
        /// </summary>
        private void MetroWindow_Closing(object sender, CancelEventArgs e)
        {
            foreach(ControllerClient c in client_list)
            {
                if (c.ConnectionType == ControllerClient.CONNECTIONTYPE.COM)
                    c.COMDev.close();
                create_backup_file(c.current_continuous_measure_file.path, c.current_continuous_measure_file.Name, 10000);
                create_backup_file(c.current_trigger_measure_file.path, c.current_trigger_measure_file.Name, 1000);
            }
            Application.Current.Shutdown();
        }
        /// <summary>
        /// Create file backup for a copy when software is closing.
        /// </summary>
        private void create_backup_file(String filepath,String filename,Int64 backupSizeThreadHold)
        {
            string path = filepath + @"\" + filename;
            long length = new System.IO.FileInfo(path).Length;
            if (length > backupSizeThreadHold)
            {
                string backupPath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal) + @"\" + software_branch+ @"\backup";
                if (!System.IO.Directory.Exists(backupPath))
                {
                    System.IO.Directory.CreateDirectory(backupPath);
                }
                System.IO.File.Copy(path, backupPath + @"\" + DateTime.Now.ToString("yy_MM_dd_hh_mm_ss_") + filename);
               
            }
        }

        private void custom_cmd_expander_Expanded(object sender, RoutedEventArgs e)
        {
            custom_cmd_expander.Header = "Custom CMD";
        }


        private void custom_cmd_expander_Collapsed(object sender, RoutedEventArgs e)
        {
            custom_cmd_expander.Header = "";
        }

        private void custom_cmd_button_Click(object sender, RoutedEventArgs e)
        {
            if(selectingClient != null)
            {
                // Text without "@" is not sent. Text that is sent goes out as typed, with no
                // newline added, unlike the mode commands.
                if (custom_cmd_TB.Text.Contains("@"))
                {
                    selectingClient.submitPacket(custom_cmd_TB.Text);
                    print_bottom_message("Command sent:" + custom_cmd_TB.Text);
                }
            }
        }

        private void help_button_click(object sender, RoutedEventArgs e)
        {
            // Flyout 1 holds the help menu, added on the first open only.
            var flyout = this.Flyouts.Items[1] as Flyout;
            if (flyout_extra.Children.Count == 0)
                flyout_extra.Children.Add(help_menu);
            flyout.IsOpen = !flyout.IsOpen;
        }

        /// <summary>
        /// The button both starts and stops. Starting asks for confirmation, sets zero_state to 0
        /// and disables the span tab so that bw_DoWork does not run span steps at the same time. A
        /// second click stops zeroing and enables the span tab again.
        /// </summary>
        private async void zero_calibration_click(object sender, RoutedEventArgs e)
        {
            if (selectingClient != null) {
                if (!cal_menu.zeroing_on)
                {
                    MetroDialogSettings mySettings = new MetroDialogSettings()
                    {
                        AnimateShow = false,
                        AnimateHide = true
                    };
                    var ret = await this.ShowMessageAsync("Zero Calibration", "This will start zero calibration process.\n\nAre you sure?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
                    if (ret == MessageDialogResult.Affirmative)
                    {
                        cal_menu.zeroing_on = true;
                        cal_menu.zero_state = 0;
                        cal_menu.span_tab.IsEnabled = false;
                    }
                }
                else if (cal_menu.zeroing_on)
                {
                    cal_menu.zeroing_on = false;
                    cal_menu.zero_state = 0;
                    cal_menu.span_tab.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Called by bw_DoWork about once a second. A non-null message from zero_calibration ends
        /// the process with a dialog and resets zero_state to 0. Reaching zero_state 2 also ends it
        /// but leaves the state at 2, which set_zero_status then shows.
        /// </summary>
        private void zero_calibration_task()
        {
            if (cal_menu.zeroing_on)
            {
                String msg = cal_menu.zero_calibration(selectingClient);
                if (msg != null)
                {
                    show_message_dialog("Zero Calibration", msg);
                    cal_menu.zeroing_on = false;
                    cal_menu.zero_state = 0;
                    cal_menu.span_tab.IsEnabled = true;
                }

                if (cal_menu.zero_state == 2 )
                {
                    cal_menu.zeroing_on = false;
                    cal_menu.span_tab.IsEnabled = true;
                }
            }
            cal_menu.set_zero_status();
        }

        /// <summary>
        /// Mirror of zero_calibration_click for span calibration; starting it disables the zero
        /// tab.
        /// </summary>
        private async void span_calibration_click(object sender, RoutedEventArgs e)
        {
            if (selectingClient != null)
            {
                if (!cal_menu.span_on)
                {
                    MetroDialogSettings mySettings = new MetroDialogSettings()
                    {
                        AnimateShow = false,
                        AnimateHide = true
                    };
                    var ret = await this.ShowMessageAsync("Span Calibration", "This will start span calibration process.\n(Note: Zero calibration should be performed before this process)\n\nAre you sure?", MessageDialogStyle.AffirmativeAndNegative, mySettings);
                    if (ret == MessageDialogResult.Affirmative)
                    {
                        cal_menu.span_on = true;
                        cal_menu.span_state = 0;
                        cal_menu.zero_tab.IsEnabled = false;
                    }
                }
                else if (cal_menu.span_on)
                {
                    cal_menu.span_on = false;
                    cal_menu.span_state = 0;
                    cal_menu.zero_tab.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// Mirror of zero_calibration_task: a message ends span calibration and resets span_state,
        /// while span_state 2 ends it and keeps that state for set_span_status.
        /// </summary>
        private void span_calibration_task()
        {
            if (cal_menu.span_on)
            {
                String msg = cal_menu.span_calibration(selectingClient);
                if (msg != null)
                {
                    show_message_dialog("Span Calibration", msg);
                    cal_menu.span_on = false;
                    cal_menu.span_state = 0;
                    cal_menu.zero_tab.IsEnabled = true;
                }

                if (cal_menu.span_state == 2)
                {
                    cal_menu.span_on = false;
                    cal_menu.zero_tab.IsEnabled = true;
                }
            }
            cal_menu.set_span_status();
        }

        /// <summary>
        /// Starting hands the selected client to the diagnosis pane and turns the button into
        /// "Abort". A second click only clears the flag, and the button and progress bar are reset
        /// later in OnDiagnosisFinished.
        /// </summary>
        private void diagnosis_click(object sender, RoutedEventArgs e)
        {
            if(selectingClient != null)
            {
                if (!cal_menu.diagnosis_pane.isDiagnosisOn)
                {
                    cal_menu.diagnosis_pane.isDiagnosisOn = true;
                    cal_menu.diagnosis_pane.current_client = selectingClient;
                    cal_menu.diagnosis_pane.diagnosis_start_button.Content = "Abort";
                    cal_menu.diagnosis_PB.Visibility = Visibility.Visible;
                    cal_menu.diagnosis_pane.diagnosis_copy_button.Visibility = Visibility.Visible;
                }
                else
                {
                    cal_menu.diagnosis_pane.isDiagnosisOn = false;
                }
            }
        }

        private void OnDiagnosisFinished(int status)
        {
            // Queued with BeginInvoke because it touches controls. Status 0 adds a completion
            // dialog; any other status only resets the button and progress bar.
            Dispatcher.BeginInvoke(new Action(
                           () =>
                           {
                               cal_menu.diagnosis_pane.diagnosis_start_button.Content = "Start";
                               cal_menu.diagnosis_PB.Visibility = Visibility.Hidden;
                               if (status == 0)
                                show_message_dialog("Hardware Diagnotics", "Diagnosis completed!");
                           }
                ));
        }
    }
}
