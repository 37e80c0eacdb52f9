/*
 * Code-behind for a user control that shows measurements: the public collection holds the rows, a
 * menu handler appends a sample row, and two methods show or hide the validation and note columns.
 * The converter beside it turns a grid row into its position number and hands out one shared
 * instance when used as a XAML markup extension.
 */
using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Xml.Serialization;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for MeasureDataGrid.xaml
    /// </summary>
    public partial class MeasureDataGrid : UserControl
    {
        /// <summary>
        /// Adding to this collection raises change notifications, so anything bound to it updates
        /// without a manual refresh.
        /// </summary>
        public ObservableCollection<SingleMeasurement> measurements = new ObservableCollection<SingleMeasurement>();
        public MeasureDataGrid()
        {
            InitializeComponent();
        }

        //to test
        private void menu_Click(object sender, RoutedEventArgs e)
        {
            // Only C2H4 and CO2 are set; the other members keep their defaults.
            SingleMeasurement buffer = new SingleMeasurement
            {
                C2H4 = 1.0f,
                CO2 = 2.0f
            };

            measurements.Add(buffer);
        }
        public void set_validation_visibility(Visibility v)
        {
            // Callers pass Visible, Hidden or Collapsed; Hidden keeps the column's space,
            // Collapsed removes it.
            validation_column.Visibility = v;
        }

        // EDIT NOTES
        private void note_edit_button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles between Visible and Collapsed only, so a column set to Hidden elsewhere
            // becomes Visible on the first click.
            if (note_column.Visibility == Visibility.Collapsed)
                note_column.Visibility = Visibility.Visible;
            else note_column.Visibility = Visibility.Collapsed;
        }
    }


    // a converter used for creating and index in the measure data grid.
    public class RowToIndexConverter : MarkupExtension, IValueConverter
    {
        private static RowToIndexConverter converter;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Non-row values, including null, fall through to -1, so the bound cell shows -1
            // rather than throwing.
            DataGridRow row = value as DataGridRow;
            if (row != null)
                return row.GetIndex();
            else
                return -1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Throwing here means the converter only supports one-way bindings.
            throw new NotSupportedException();
        }

        /// <summary>
        /// The instance is created lazily and kept in the static field, so every XAML use shares
        /// it; with no locking, two first calls at once could each create one.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            if (converter == null)
            {
                converter = new RowToIndexConverter();
            }
            return converter;
        }
    }
}
