// Stand-in for the MahApps.Metro package (not served here): its dialogs as plain WPF windows.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MahApps.Metro.Controls.Dialogs
{
    public enum MetroDialogColorScheme
    {
        Theme,
        Accented
    }

    public enum MessageDialogStyle
    {
        Affirmative,
        AffirmativeAndNegative
    }

    public enum MessageDialogResult
    {
        Negative,
        Affirmative
    }

    public class MetroDialogSettings
    {
        public MetroDialogColorScheme ColorScheme { get; set; }
        public bool AnimateShow { get; set; }
        public bool AnimateHide { get; set; }
        public string NegativeButtonText { get; set; } = "Cancel";
    }

    public static class DialogManager
    {
        /// <summary>
        /// Asks the user in a message box: OK answers Affirmative, Cancel Negative.
        /// </summary>
        public static Task<MessageDialogResult> ShowMessageAsync(this MetroWindow window, string title, string message,
            MessageDialogStyle style = MessageDialogStyle.Affirmative, MetroDialogSettings settings = null)
        {
            var buttons = style == MessageDialogStyle.AffirmativeAndNegative ? MessageBoxButton.OKCancel : MessageBoxButton.OK;
            var answer = MessageBox.Show(window, message, title, buttons);
            return Task.FromResult(answer == MessageBoxResult.OK ? MessageDialogResult.Affirmative : MessageDialogResult.Negative);
        }

        public static Task<ProgressDialogController> ShowProgressAsync(this MetroWindow window, string title, string message,
            bool isCancelable = false, MetroDialogSettings settings = null)
        {
            // Of the settings, only NegativeButtonText reaches this window; ColorScheme,
            // AnimateShow and AnimateHide change nothing here.
            var controller = new ProgressDialogController(window, title, message, settings ?? new MetroDialogSettings());
            controller.SetCancelable(isCancelable);
            return Task.FromResult(controller);
        }
    }

    /// <summary>
    /// A small window with a message, a progress bar and a cancel button; closing it also cancels.
    /// </summary>
    public class ProgressDialogController
    {
        private readonly Window dialog;
        private readonly TextBlock text = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(10) };
        private readonly ProgressBar bar = new ProgressBar { Height = 10, Margin = new Thickness(10), Maximum = 1 };
        private readonly Button cancel = new Button { Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right };
        private bool closing;

        internal ProgressDialogController(Window owner, string title, string message, MetroDialogSettings settings)
        {
            text.Text = message;
            cancel.Content = settings.NegativeButtonText;
            cancel.Click += (s, e) => { IsCanceled = true; };
            var panel = new StackPanel();
            panel.Children.Add(text);
            panel.Children.Add(bar);
            panel.Children.Add(cancel);
            dialog = new Window { Title = title, Content = panel, Owner = owner, Width = 400, SizeToContent = SizeToContent.Height };
            dialog.Closing += (s, e) => { if (!closing) IsCanceled = true; };
            dialog.Show();
        }

        public bool IsCanceled { get; private set; }

        public void SetIndeterminate()
        {
            bar.IsIndeterminate = true;
        }

        public void SetCancelable(bool value)
        {
            cancel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        public void SetMessage(string message)
        {
            text.Text = message;
        }

        public void SetProgress(double value)
        {
            bar.IsIndeterminate = false;
            bar.Value = value;
        }

        public Task CloseAsync()
        {
            closing = true;
            dialog.Close();
            return Task.FromResult(0);
        }
    }
}
