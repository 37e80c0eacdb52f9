/*
 * Hosts a client's menu of toggle buttons and owns a separate Button_control screen built from the
 * device ID, which it shows, hides or redraws on request. Menu clicks pass to subscribers through
 * RaiseClientMenuClicked. When the control screen raises its hide event, the controls toggle is
 * unchecked so that both stay in step. MenuItemViewModel and CommandViewModel give menu entries a
 * header, child items and a command that shows the header in a message box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Collections.ObjectModel;
using System.Windows.Input;

namespace Controller_Win
{

    /// <summary>
    /// Interaction logic for clientMenu.xaml
    /// </summary>
    public partial class clientMenu : UserControl
    {
        public delegate void client_menu_clicked(ToggleButton tb);
        public event client_menu_clicked RaiseClientMenuClicked;

        public Button_control controlScreen;

        public ObservableCollection<MenuItemViewModel> MenuItems { get; set; }

        public clientMenu(string devID)
        {
            InitializeComponent();
            // The control screen is created once per menu, and it starts hidden.
            controlScreen = new Button_control(devID);
            controlScreen.RaisehideControlsEvent += new Button_control.hideControls(OnHideControls);
            hide_controls();
        }

        private void menu_Click(object sender, RoutedEventArgs  e)
        {
            ToggleButton tb = (ToggleButton)sender;
            // Passes the clicked toggle button itself to subscribers.
            RaiseClientMenuClicked(tb);
        }

        public void show_controls()
        {
            controlScreen.Show();
        }

        public void hide_controls()
        {
            controlScreen.Hide();
        }

        void OnHideControls()
        {
            // Unchecks the toggle when the control screen hides itself, so the button matches the
            // screen's visibility.
            controls_button.IsChecked = false;
        }

        public void reDrawControlScreen()
        {
            controlScreen.reDrawScreen();
        }
    }

    public class MenuItemViewModel
    {
        public MenuItemViewModel()
        {
            // The lambda calls Execute when the command runs, so the message uses the Header value
            // at click time.
            _command = new CommandViewModel(() => Execute());
        }

        private readonly ICommand _command;


        public string Header { get; set; }
        public ObservableCollection<MenuItemViewModel> MenuItems { get; set; }

        public ICommand Command
        {
            get { return _command; }
        }

        private void Execute()
        {
            MessageBox.Show("Clicked at " + Header);
        }
    }

    public class CommandViewModel : ICommand
    {
        public CommandViewModel(Action action)
        {
            _action = action;
        }
        private readonly Action _action;

        public void Execute(object o)
        {
            _action();
        }

        public bool CanExecute(object o)
        {
            return true;
        }

        /// <summary>
        /// CanExecute always returns true, so the change event keeps no handlers and never fires.
        /// </summary>
        public event EventHandler CanExecuteChanged { add { } remove { } }
    }
}
