/*
 * Drives a screen with separate zero and span calibration, each run as a small state machine (0
 * ready, 1 counting down, 2 completed) that moves forward one step per call to zero_calibration or
 * span_calibration. Each step checks that the device is still in continuous measure mode. When the
 * countdown set from the slider's minutes runs out, the step sends an auto-calibration command
 * through the ControllerClient. set_zero_status and set_span_status read the states and counters
 * to refresh labels, icons and button captions, so they follow each step. initSensorList fills one
 * sensor list shared by both sensor drop-downs, and its display strings are later mapped back to
 * device sensor tokens.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for calibration_menu.xaml
    /// </summary>
    public partial class calibration_menu : UserControl
    {
        /// <summary>
        /// Backs both sensor drop-downs; its entries must match, character for character, the
        /// strings compared in zero_calibration and span_calibration to pick a sensor token.
        /// </summary>
        List<String> SensorList = new List<String>();
        List<String> GasSource = new List<String>();

        /// <summary>
        /// 0 ready, 1 counting down, 2 completed; set_zero_status picks the display from this
        /// value, and zero_calibration advances it.
        /// </summary>
        public int zero_state = 0;
        public bool zeroing_on = false;

        /// <summary>
        /// Remaining countdown in seconds (slider minutes times 60), decremented once per
        /// zero_calibration call while zero_state is 1.
        /// </summary>
        int zero_counter = 0;
        int span_counter = 0;

        /// <summary>
        /// Same 0/1/2 meaning as zero_state, for the span side.
        /// </summary>
        public int span_state = 0;
        public bool span_on = false;

        public calibration_menu()
        {
            // Initiality GasSource list
            GasSource.Add("100% N2 or 0% target gas");

            // Named controls such as sensor_list_menu exist only after this call, so the
            // ItemsSource assignments below must come after it.
            InitializeComponent();

            // Initiality SplitButton SourceList
            sensor_list_menu.ItemsSource = SensorList;
            zero_gas_menu.ItemsSource = GasSource;
            // Both sensor drop-downs share the one SensorList instance, which stays empty until
            // initSensorList fills it.
            sensor_list_menu_span.ItemsSource = SensorList;
        }

        /// <summary>
        /// Rebuilds the shared sensor list: F900 gets five entries that split C2H4 into PPB/PPM and
        /// CO2 into PPM/PCT, and any other device type gets three.
        /// </summary>
        public void initSensorList(DEVICETYPE dev_type)
        {
            SensorList.Clear();
            if (dev_type == DEVICETYPE.F900)
            {
                SensorList.Add("C2H4 PPB");
                SensorList.Add("C2H4 PPM");
                SensorList.Add("CO2 PPM");
                SensorList.Add("CO2 PCT");
                SensorList.Add("O2");
            }
            else
            {
                SensorList.Add("C2H4");
                SensorList.Add("CO2");
                SensorList.Add("O2");
            }

            // List<T> raises no change notifications, so ItemsSource is cleared and reassigned to
            // make each drop-down re-read the rebuilt list.
            sensor_list_menu.ItemsSource = null;
            sensor_list_menu.ItemsSource = SensorList;
            sensor_list_menu_span.ItemsSource = null;
            sensor_list_menu_span.ItemsSource = SensorList;
        }

        /// <summary>
        /// Maps zero_state onto the status text, colour, timer icon, countdown and button caption;
        /// a state outside 0–2 leaves these unchanged, but the slider label is still refreshed.
        /// </summary>
        public void set_zero_status()
        {
            if (zero_state == 0)
            {
                zero_status_lb.Content = "Ready";
                zero_status_lb.Foreground = Brushes.Green;
                zero_timer_icon.Visibility = Visibility.Hidden;
                zero_timer.Content = "";
                zero_start_button.Content = "Start";
            }
            else if (zero_state == 1)
            {
                zero_status_lb.Content = "Calibrating...";
                zero_status_lb.Foreground = Brushes.Orange;
                zero_timer_icon.Visibility = Visibility.Visible;
                // Shows the remaining seconds as mm:ss; for example, 125 shows 02:05.
                zero_timer.Content = timer_clock_format(zero_counter);
                zero_start_button.Content = "STOP";
            }
            else if (zero_state == 2)
            {
                zero_status_lb.Content = "Calibration completed";
                zero_status_lb.Foreground = Brushes.Green;
                zero_timer_icon.Visibility = Visibility.Hidden;
                zero_timer.Content = "";
                zero_start_button.Content = "START";
            }
            
            // The label truncates the slider to whole minutes, so 4.7 shows "4 minutes", and a
            // value of zero or below shows None.
            if (zero_slider.Value > 0)
                zero_timer_slider_lb.Content = "Timer : " + (int) zero_slider.Value + " minutes";
            else
                zero_timer_slider_lb.Content = "Timer : None";
        }

        /// <summary>
        /// Builds two-digit minutes and seconds, padding each with a leading zero below 10. Only
        /// TimeSpan.Minutes is read, so whole hours are dropped: 3725 seconds gives 02:05.
        /// </summary>
        string timer_clock_format(int counter)
        {
            string str = "";
            TimeSpan t = TimeSpan.FromSeconds(counter);
            str = t.Minutes.ToString();
            if (t.Minutes < 10)
                str = "0" + str;
            str = str + ":";
            if (t.Seconds < 10)
                str = str + "0";
            str = str + t.Seconds.ToString();

            return str;
        }
        

        /// <summary>
        /// Advances the zero calibration by one step and returns an error message, or null when
        /// there is none. In state 0 it checks the mode and selections and starts the countdown. In
        /// state 1 it drops back to 0 if the mode has changed, otherwise it counts down and, at
        /// zero, sends the command and moves to 2. In state 2 it changes nothing and returns null.
        /// </summary>
        public string zero_calibration(ControllerClient c)
        {
            string error_msg = null;
            // IDLE, stop
            if (zero_state == 0)
            {
                // A start requires continuous measure mode; otherwise the state stays 0 and the
                // message returns early.
                if (c.currentMeasurement.measureMode != MEASUREMODE.CONTINUOUS)
                {
                    error_msg = "Please put device in Continuous Monitor Mode.";
                    return error_msg;
                }
                // SelectedIndex -1 means nothing is chosen; a start needs both a sensor and a gas
                // source.
                if (sensor_list_menu.SelectedIndex==-1 || zero_gas_menu.SelectedIndex ==-1)
                {
                    error_msg = "Please select sensor/gas for zero cabration.";
                    return error_msg;
                }

                zero_state = 1;
                // The slider is truncated to whole minutes before the conversion to seconds, so
                // 2.5 gives 120. A slider at 0 still enters state 1, and the command goes out on
                // the next call.
                zero_counter = (int)zero_slider.Value * 60;
            }
            else if (zero_state == 1)
            {
                // user put device in other mode
                if (c.currentMeasurement.measureMode != MEASUREMODE.CONTINUOUS)
                {
                    // Leaving continuous mode during the countdown returns to state 0 with this
                    // message; zero_counter is left as is but is recomputed on the next start.
                    error_msg = "Device not in Continuous Monitor Mode. Calibration Stopped!";
                    zero_state = 0;
                }
                else 
                { 
                    // counting  down
                    if (zero_counter>0)
                    {
                        
                        // counting 
                        zero_counter --; 
                    }
                    else   // zero calibration start
                    {
                        // Translates the displayed sensor name into the token the device command
                        // expects.
                        string sensor = "";
                        if (((String)sensor_list_menu.SelectedItem).Equals("CO2")) sensor = "co2";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("O2")) sensor = "o2g2";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("C2H4")) sensor = "c2h4";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("C2H4 PPB")) sensor = "c2h4_hires";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("C2H4 PPM")) sensor = "c2h4_lores";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("CO2 PPM")) sensor = "co2_hires";
                        else if (((String)sensor_list_menu.SelectedItem).Equals("CO2 PCT")) sensor = "co2_lores";
                        // The command is "@set zero_auto <token>" with a newline terminator; state
                        // 2 keeps later calls from resending it.
                        c.submitPacket("@set zero_auto " + sensor + "\n");
                        zero_state = 2;
                    }
                }
            }

            return error_msg;
        }


        /// <summary>
        /// Runs the same step machine as zero_calibration using span_state, span_counter and
        /// span_slider; a start needs only a sensor selection, and the command also carries the
        /// span gas concentration.
        /// </summary>
        public string span_calibration(ControllerClient c)
        {
            string error_msg = null;
            // IDLE, stop
            if (span_state == 0)
            {
                if (c.currentMeasurement.measureMode != MEASUREMODE.CONTINUOUS)
                {
                    error_msg = "Please put device in Continuous Monitor Mode.";
                    return error_msg;
                }
                // -1 means no sensor is selected in the span drop-down.
                if (sensor_list_menu_span.SelectedIndex == -1)
                {
                    error_msg = "Please select sensor/gas for span cabration.";
                    return error_msg;
                }

                span_state = 1;
                // As on the zero side, the slider's whole minutes times 60 set the seconds to
                // count down.
                span_counter = (int)span_slider.Value * 60;
            }
            else if (span_state == 1)
            {
                // user put device in other mode
                if (c.currentMeasurement.measureMode != MEASUREMODE.CONTINUOUS)
                {
                    // Resets to ready if the mode changed mid-countdown; span_counter is
                    // recomputed on the next start.
                    error_msg = "Device not in Continuous Monitor Mode. Calibration Stopped!";
                    span_state = 0;
                }
                else
                {
                    // counting  down
                    if (span_counter > 0)
                    {

                        // counting 
                        span_counter--;
                    }
                    else   // span calibration start
                    {
                        string sensor = "";
                        if (((String)sensor_list_menu_span.SelectedItem).Equals("CO2")) sensor = "co2";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("O2")) sensor = "o2g2";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("C2H4")) sensor = "c2h4";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("C2H4 PPB")) sensor = "c2h4_hires";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("C2H4 PPM")) sensor = "c2h4_lores";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("CO2 PPM")) sensor = "co2_hires";
                        else if (((String)sensor_list_menu_span.SelectedItem).Equals("CO2 PCT")) sensor = "co2_lores";

                        // The concentration is wrapped in dollar signs; for example, CO2 PPM at
                        // 2000 sends "@set span_auto co2_hires $2000$" followed by a newline.
                        c.submitPacket("@set span_auto " + sensor + " $" + span_concentration_nud.Value + "$\n");
                        span_state = 2;
                    }
                }
            }

            return error_msg;
        }


        /// <summary>
        /// Span counterpart of set_zero_status, driven by span_state and span_counter, with the
        /// slider label refreshed in every case.
        /// </summary>
        public void set_span_status()
        {
            if (span_state==0)
            {
                // Idle mode
                span_status_lb.Content = "Ready";
                span_status_lb.Foreground = Brushes.Green;
                span_timer_icon.Visibility = Visibility.Hidden;
                span_timer.Content = "";
                span_start_button.Content = "Start";
            }
            else if(span_state==1)    //trunning, counting down
            {
                span_status_lb.Content = "Calibrating...";
                span_status_lb.Foreground = Brushes.Orange;
                span_timer_icon.Visibility = Visibility.Visible;
                span_timer.Content = timer_clock_format(span_counter);
                span_start_button.Content = "STOP";
                
            }
            else if (span_state == 2)    // complete
            {
                span_status_lb.Content = "Calibration completed";
                span_status_lb.Foreground = Brushes.Green;
                span_timer_icon.Visibility = Visibility.Hidden;
                span_timer.Content = "";
                span_start_button.Content = "START";
            }

            if (span_slider.Value > 0)
                span_timer_slider_lb.Content = "Timer : " + (int)span_slider.Value + " minutes";
            else
                span_timer_slider_lb.Content = "Timer : None";
        }

        /// <summary>
        /// Sets the concentration input's label, maximum, step, display format and default to suit
        /// the chosen sensor's units; a null selection leaves the input untouched.
        /// </summary>
        private void sensor_list_menu_span_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            string select_sensor = (string)sensor_list_menu_span.SelectedItem;

            if (select_sensor != null)
            {
                // Contains matches plain C2H4 as well as C2H4 PPB and C2H4 PPM, all entered as
                // whole ppm from a default of 10.
                if (select_sensor.Contains("C2H4"))
                {
                    span_gas_lb.Content = "Gas Source (ppm)";
                    span_concentration_nud.Maximum = 1000;
                    span_concentration_nud.Interval = 1;
                    span_concentration_nud.StringFormat = "N0";
                    span_concentration_nud.Value = 10;
                }
                else if (select_sensor.Equals("CO2 PPM"))
                {
                    // The ppm CO2 range goes up to 10000 in steps of 100, starting at 2000.
                    span_gas_lb.Content = "Gas Source (ppm)";
                    span_concentration_nud.Maximum = 10000;
                    span_concentration_nud.Interval = 100;
                    span_concentration_nud.StringFormat = "N0";
                    span_concentration_nud.Value = 2000;
                }
                else // for CO2 PCT and O2
                {
                    // Plain CO2 from the shorter sensor list also lands here, so it is entered in
                    // percent with one decimal.
                    span_gas_lb.Content = "Gas Source (%)";
                    span_concentration_nud.Maximum = 100;
                    span_concentration_nud.Interval = 0.1;
                    span_concentration_nud.StringFormat = "N1";
                    span_concentration_nud.Value = 10;
                }
            }
        }

        /// <summary>
        /// Any visibility other than Collapsed, Hidden included, switches the image to Collapsed,
        /// so repeated clicks alternate between Visible and Collapsed.
        /// </summary>
        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            if (t_con_image.Visibility == Visibility.Collapsed)
                t_con_image.Visibility = Visibility.Visible;
            else
                t_con_image.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The zero and span tabs share instruction_tb, and the diagnosis tab shows
        /// instruction_tb2; any other tab leaves both as they were.
        /// </summary>
        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (zero_tab.IsSelected || span_tab.IsSelected)
            {
                instruction_tb.Visibility = Visibility.Visible;
                instruction_tb2.Visibility = Visibility.Collapsed;
            }
            else if (diagnosis_tab.IsSelected)
            {
                instruction_tb.Visibility = Visibility.Collapsed;
                instruction_tb2.Visibility = Visibility.Visible;
            }
        }
    }

    
}
