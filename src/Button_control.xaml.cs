/*
 * A MahApps Metro window for one device's controls. The constructor titles it with the device ID
 * and tints it by that ID, and initButton picks which buttons appear for the device type. Closing
 * only hides the window and raises RaisehideControlsEvent, so the same instance can be shown
 * again.
 */
using MahApps.Metro.Controls;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Controller_Win
{
    
    public partial class Button_control : MetroWindow
    {
        public delegate void hideControls();
        /// <summary>
        /// Raised from OnClosing after the window has hidden itself.
        /// </summary>
        public event hideControls RaisehideControlsEvent;

        // Constructor
        public Button_control(string devID)
        {
            InitializeComponent();

            this.Title = devID;

            // Assign Colors
            if (devID.Contains("F920"))
            {
                // The checks run in order and the first substring found wins; an ID containing
                // none of them keeps the existing background.
                this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DarkTurquoise);
            }
            else if (devID.Contains("F940"))
            {
                this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Tomato);
            }
            else if (devID.Contains("F950"))
            {
                this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.FloralWhite);
            }
            else if (devID.Contains("F960"))
            {
                this.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Yellow);
            }
        }


        /// <summary>
        /// F900 devices get save, enter and stop with measure hidden, and every other type gets
        /// only measure. Hidden, unlike Collapsed, keeps each button's layout space.
        /// </summary>
        public void initButton(DEVICETYPE dev_type) {
            if (dev_type == DEVICETYPE.F900)
            {
                measure_button.Visibility = System.Windows.Visibility.Hidden;
                save_button.Visibility = System.Windows.Visibility.Visible;
                enter_button.Visibility = System.Windows.Visibility.Visible;
                stop_button.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                measure_button.Visibility = System.Windows.Visibility.Visible;
                save_button.Visibility = System.Windows.Visibility.Hidden;
                enter_button.Visibility = System.Windows.Visibility.Hidden;
                stop_button.Visibility = System.Windows.Visibility.Hidden;
            }
        }



        // Re define OnClosing
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
           
            base.OnClosing(e);
            // Cancelling the close keeps the window object alive, so Hide can be undone later
            // instead of the window being recreated.
            e.Cancel = true;
            this.Hide();
            RaisehideControlsEvent();
           
        }

        public void reDrawScreen()
        {
            // InvalidateVisual forces deviceScreen to re-render for callers whose changes would
            // not otherwise trigger a redraw.
            deviceScreen.InvalidateVisual();
        }
    }
}
