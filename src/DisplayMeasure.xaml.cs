/*
 * Formats sensor readings and measurement modes as text for WPF labels on the measurement display
 * control, and holds a simple per-sensor value.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller_Win
{
    /// <summary>
    /// Pairs a float reading, starting at 0, with a sensor type that is set once in the constructor
    /// and not exposed.
    /// </summary>
    public class SensorMeasurement
    {
        private float _value;

        private SENSORTYPE type;

        public float value
        {
            get { return _value; }
            set { _value = value; }
        }

        public SensorMeasurement(SENSORTYPE t)
        {
            type = t;
            this.value = 0;
        }
    }

	/// <summary>
	/// Interaction logic for DisplayMeasure.xaml
	/// </summary>
    public partial class DisplayMeasure : UserControl
    {
        public DisplayMeasure()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Writes a name, the value and a unit into the label. C2H4 and CO2 show two decimals and
        /// the others one, with group separators from the current culture, so CO2 0.5 gives "CO2:
        /// 0.50%". NONE clears the label; a type without a case leaves it unchanged.
        /// </summary>
        public static void set_label_display(Label lb_display, SENSORTYPE type, float value)
        {
            switch (type)
            {
                case SENSORTYPE.C2H4:
                    lb_display.Content = "C2H4:" + value.ToString("N2") + "ppm";
                    break;
                case SENSORTYPE.CO2:
                    lb_display.Content = "CO2: " + value.ToString("N2") + "%";
                    break;
                case SENSORTYPE.O2:
                    lb_display.Content = "O2: " + value.ToString("N1") + "%";
                    break;
                case SENSORTYPE.FLOW:
                    lb_display.Content = "Flow: " + value.ToString("N1") + "ml/min";
                    break;
                case SENSORTYPE.RH:
                    lb_display.Content = "RH: " + value.ToString("N1") + "%";
                    break;
                case SENSORTYPE.TEMPERATURE:
                    lb_display.Content = "T: " + value.ToString("N1") + "C";
                    break;
                case SENSORTYPE.NONE:
                    lb_display.Content = "";
                    break;
            }
        }
        /// <summary>
        /// IDLE and any other mode leave the label's previous text in place.
        /// </summary>
        public static void set_label_display(Label measure_mode, MEASUREMODE mode)
        {
            if (mode == MEASUREMODE.CONTINUOUS) measure_mode.Content = "Mode: Continuous";
            else if (mode == MEASUREMODE.TRIGGER) measure_mode.Content = "Mode: Trigger";
            else if (mode == MEASUREMODE.FIXED_VOL) measure_mode.Content = "Mode: Fixed Volume";
        }
    }
}
