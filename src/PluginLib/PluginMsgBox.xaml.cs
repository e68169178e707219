/*
 * Shows a WPF message box with a caption, a message and one of four icons, switching to Yes/No
 * buttons when the caller asks for them. The constructor fills the XAML elements and sets
 * YesNoMode, and the load handler then reads YesNoMode and UseOffset to choose focus and position.
 * Yes sets DialogResult to true, while the close handler closes without setting it.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace PluginLib
{
    public partial class MsgBoxWindow : Window
    {

        public Boolean UseOffset { get; set; }

        public Boolean YesNoMode { get; set; }

        public MsgBoxWindow(string message, string caption, MessageBoxButton btns, MessageBoxImage icon)
        {
            InitializeComponent();
            // Reset before SetMsgBoxBtns so YesNoMode ends true only for YesNo; callers can set
            // UseOffset after construction, because it is read at load.
            UseOffset = false;
            YesNoMode = false;

            Message.Text = message;
            Caption.Text = caption;
            SetMsgBoxBtns(btns);
            SetMsgBoxIcon(icon);
        }

        private void SetMsgBoxBtns(MessageBoxButton btns)
        {
            switch (btns)
            {
                // Only YesNo changes the buttons; every other value keeps the XAML layout.
                case MessageBoxButton.YesNo:
                    btnOK.Visibility = Visibility.Collapsed;
                    btnNo.Visibility = Visibility.Visible;
                    btnYes.Visibility = Visibility.Visible;
                    YesNoMode = true;
                    break;
            }
        }

        private void SetMsgBoxIcon(MessageBoxImage icon)
        {
            switch (icon)
            {
                case MessageBoxImage.Hand:
                    IconError.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Exclamation:   // Exclamation
                    IconWarning.Visibility = Visibility.Visible;
                    break;
                case MessageBoxImage.Question:      // Question
                    IconQuestion.Visibility = Visibility.Visible;
                    break;
                // None, Asterisk and any unlisted value all show the info icon.
                case MessageBoxImage.None:
                case MessageBoxImage.Asterisk:      // Information
                default:
                    IconInfo.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void MsgBoxWindow_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                // Applied once at load, moving the window 93.5 device-independent units right.
                if (UseOffset) Left += 93.5;
                // Focus goes to a button that is visible in the current mode.
                if (YesNoMode)
                    btnNo.Focus();
                else
                    btnOK.Focus();
            }
            catch { }
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void MsgBoxWindow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            // With ShowDialog, this closes the window and returns true.
            DialogResult = true;
        }
    }
}
