/*
 * Code-behind for a user control that only loads its XAML-defined content when it is constructed.
 */
using System.Windows;
using System.Windows.Controls;

namespace Controller_Win
{
    /// <summary>
    /// Interaction logic for CircularProgressBar.xaml
    /// </summary>
    public partial class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            InitializeComponent();
        }
    }
}
