// Stand-in for the MahApps.Metro package (not served here): plain WPF controls with only the
// members that Controller_Win uses.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro
{
    // Controller_Win imports this namespace; a type must stand in it for the import to resolve.
    internal static class StandIn
    {
    }
}

namespace MahApps.Metro.Controls
{
    /// <summary>
    /// A Window that shows its window commands above its content and its flyouts at its right.
    /// </summary>
    public class MetroWindow : Window
    {
        private readonly DockPanel root = new DockPanel();
        private readonly ContentControl body = new ContentControl();
        private readonly ContentControl commands = new ContentControl();
        private readonly ContentControl flyouts = new ContentControl();
        private FlyoutsControl _Flyouts;
        private WindowCommands _RightWindowCommands;

        public MetroWindow()
        {
            DockPanel.SetDock(commands, Dock.Top);
            commands.HorizontalAlignment = HorizontalAlignment.Right;
            DockPanel.SetDock(flyouts, Dock.Right);
            root.Children.Add(commands);
            root.Children.Add(flyouts);
            root.Children.Add(body);
        }

        public FlyoutsControl Flyouts
        {
            get { return _Flyouts; }
            set { _Flyouts = value; flyouts.Content = value; }
        }

        public WindowCommands RightWindowCommands
        {
            get { return _RightWindowCommands; }
            set { _RightWindowCommands = value; commands.Content = value; }
        }

        protected override void OnContentChanged(object oldContent, object newContent)
        {
            base.OnContentChanged(oldContent, newContent);
            if (newContent == root) return;
            // The window's own content moves into the body beside the commands and flyouts.
            Content = root;
            body.Content = newContent;
        }
    }

    public class FlyoutsControl : ItemsControl
    {
    }

    public class WindowCommands : ItemsControl
    {
        public WindowCommands()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            ItemsPanel = new ItemsPanelTemplate(panel);
        }
    }

    public enum Position
    {
        Left,
        Right,
        Top,
        Bottom
    }

    /// <summary>
    /// A headed panel that is shown only while IsOpen.
    /// </summary>
    public class Flyout : HeaderedContentControl
    {
        public Flyout()
        {
            Visibility = Visibility.Collapsed;
        }

        public Position Position { get; set; }

        public bool IsOpen
        {
            get { return Visibility == Visibility.Visible; }
            set { Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
        }
    }

    public class ProgressRing : ProgressBar
    {
        public bool IsActive
        {
            get { return IsIndeterminate; }
            set { IsIndeterminate = value; }
        }
    }

    public class MetroProgressBar : ProgressBar
    {
    }

    public class SplitButton : ComboBox
    {
    }

    /// <summary>
    /// A text box holding a number between Minimum and Maximum. Up and Down step it by Interval;
    /// typed text is taken when the box loses focus or Enter is pressed.
    /// </summary>
    public class NumericUpDown : TextBox
    {
        private double? _Value;
        private string _StringFormat = "";

        public double Minimum { get; set; } = double.MinValue;
        public double Maximum { get; set; } = double.MaxValue;
        public double Interval { get; set; } = 1;

        public string StringFormat
        {
            get { return _StringFormat; }
            set { _StringFormat = value; showValue(); }
        }

        public event RoutedPropertyChangedEventHandler<double?> ValueChanged;

        public double? Value
        {
            get { return _Value; }
            set
            {
                double? old = _Value;
                _Value = value.HasValue ? Math.Max(Minimum, Math.Min(Maximum, value.Value)) : value;
                showValue();
                if (old != _Value && ValueChanged != null)
                    ValueChanged(this, new RoutedPropertyChangedEventArgs<double?>(old, _Value));
            }
        }

        private void showValue()
        {
            Text = _Value.HasValue ? _Value.Value.ToString(_StringFormat, CultureInfo.CurrentCulture) : "";
        }

        private void takeText()
        {
            double typed;
            if (double.TryParse(Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out typed))
                Value = typed;
            else
                showValue();
        }

        protected override void OnLostKeyboardFocus(KeyboardFocusChangedEventArgs e)
        {
            takeText();
            base.OnLostKeyboardFocus(e);
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter) takeText();
            else if (e.Key == Key.Up) Value = (Value ?? 0) + Interval;
            else if (e.Key == Key.Down) Value = (Value ?? 0) - Interval;
            else
            {
                base.OnPreviewKeyDown(e);
                return;
            }
            e.Handled = true;
        }
    }
}
