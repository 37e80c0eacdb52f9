/*
 * User control for the files view; it hides one embedded control's clear button.
 */
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for FilesMenu.xaml
    /// </summary>
    public partial class FilesMenu : UserControl
    {
        public FilesMenu()
        {
            InitializeComponent();
            // Must follow InitializeComponent, which creates measure_local_DG from the markup.
            this.measure_local_DG.clear_button.Visibility = Visibility.Collapsed;
        }
    }
}
