/*
 * Help view that fills its labels and hyperlinks from static software details on MainWindow, then
 * starts with its about and upgrade panels collapsed. Two buttons each toggle one panel, hyperlink
 * clicks hand their address to the shell, and a file dialog puts the chosen .dfu path into a text
 * box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Navigation;
using System.Timers;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for HelpMenu.xaml
    /// </summary>
    public partial class HelpMenu : UserControl
    {
        public HelpMenu()
        {
            InitializeComponent();

            this.software_address_lb.Content = MainWindow.software_address;
            this.software_copyright_lb.Content = MainWindow.software_copyright;
            this.software_name_lb.Content = MainWindow.software_name;
            this.software_phone_lb.Content = MainWindow.software_phone;
            this.software_version_lb.Content = MainWindow.software_version;
            // new Uri throws if the MainWindow value is not a valid absolute URI, so construction
            // of the control fails.
            this.software_website_hl.NavigateUri = new Uri(MainWindow.software_website);
            this.software_website_text.Text = MainWindow.software_website;
            this.software_support_hl.NavigateUri = new Uri(MainWindow.software_support);
            this.software_support_text.Text = "Support";
            this.products_hl.NavigateUri = new Uri("https://www.instrument-maker.example/food-science-instruments/");
            this.products_text.Text = "All Products";

            // Both panels start hidden, so the first click on either button shows its panel.
            this.about_stackpanel.Visibility = Visibility.Collapsed;
            this.upgrade_stackpanel.Visibility = Visibility.Collapsed;
        }


        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Starting the URI as a process lets the system's handler for that scheme open it;
            // Handled stops further navigation handling.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }


        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Toggles rather than sets, so repeated clicks alternate between showing and hiding.
            if (this.about_stackpanel.Visibility == Visibility.Collapsed)
                this.about_stackpanel.Visibility = Visibility.Visible;
            else
                this.about_stackpanel.Visibility = Visibility.Collapsed;
        }

        private void Button_Click_1(object sender, RoutedEventArgs e)
        {
            if (this.upgrade_stackpanel.Visibility == Visibility.Collapsed)
                this.upgrade_stackpanel.Visibility = Visibility.Visible;
            else
                this.upgrade_stackpanel.Visibility = Visibility.Collapsed;

        }

        private void file_open_button_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog op = new OpenFileDialog();
            // Only files ending in .dfu are listed; the part before the bar is the label shown.
            op.Filter = "*.dfu|*.dfu";

            // ShowDialog returns bool?, so cancel (false) leaves the text box unchanged.
            if (op.ShowDialog() == true)
            {
                file_select_TB.Text = op.FileName;
            }

        }
    }
}
