/*
 * Borderless modal message box that shows text, an optional icon, and either a single OK button or
 * a Yes/No pair. Each static ShowDialog overload builds a fresh window with the message,
 * configures the buttons and image, then blocks on the WPF ShowDialog and returns its result as a
 * bool. OK and Yes both set DialogResult to true and No sets it to false. Because there is no
 * title bar, pressing the left button on the grid drags the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace QuameRo
{
    public partial class BkMessageBox : Window
    {
        public enum MessageBoxButtonType { OK = 0, YesNo }
        public enum MessageBoxImage { Question = 0, Information, Error, None }
        
        /// <summary>
        /// Holds only the most recently shown box; every ShowDialog call replaces it with a new
        /// instance.
        /// </summary>
        private static BkMessageBox _messageBox = null;

        /// <summary>
        /// The OK-only variant never calls SetImage, so the Image element keeps its empty default
        /// and shows nothing.
        /// </summary>
        public static bool ShowDialog(string msg)
        {
            _messageBox = new BkMessageBox(msg);
            _messageBox.SetButton(MessageBoxButtonType.OK);

            return (bool)_messageBox.ShowDialog();
        }

        public static bool ShowDialog(string msg, MessageBoxButtonType btn)
        {
            _messageBox = new BkMessageBox(msg);
            _messageBox.SetButton(btn);
            _messageBox.SetImage(MessageBoxImage.None);

            return (bool)_messageBox.ShowDialog();
        }

        public static bool ShowDialog(string msg, MessageBoxButtonType btn, MessageBoxImage img)
        {
            _messageBox = new BkMessageBox(msg);
            _messageBox.SetButton(btn);
            _messageBox.SetImage(img);

            return (bool)_messageBox.ShowDialog();
        }

        public BkMessageBox()
        {
            this.InitializeComponent();
        }

        public BkMessageBox(string msg)
        {
            this.InitializeComponent();
            lblMessage.Text = msg;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps each button's slot in the right-aligned StackPanel,
        /// so the visible buttons stay where the layout first placed them.
        /// </summary>
        private void SetButton(MessageBoxButtonType btn)
        {
            switch (btn) 
            {
                case MessageBoxButtonType.OK:
                    Ok.Visibility = Visibility.Visible;
                    // IsDefault makes Enter press this button, and Focus puts the keyboard on it
                    // when the dialog opens.
                    Ok.IsDefault = true;
                    Yes.Visibility = Visibility.Hidden;
                    No.Visibility = Visibility.Hidden;
                    Ok.Focus();
                    break;
                case MessageBoxButtonType.YesNo:
                    Yes.IsDefault = true;
                    Yes.Visibility = Visibility.Visible;
                    No.Visibility = Visibility.Visible;
                    Ok.Visibility = Visibility.Hidden;
                    Yes.Focus();
                    break;
            }
        }

        /// <summary>
        /// Maps the icon kind to a relative resource path, then loads it as a bitmap; the Error
        /// kind uses the warning image, and None leaves the image empty.
        /// </summary>
        private void SetImage(MessageBoxImage image)
        {
            string path = "";

            switch (image)
            {
                case MessageBoxImage.Question:
                    path = "../../Resources/question_px64.png";
                    break;
                case MessageBoxImage.Information:
                    path = "../../Resources/info_px64.png";
                    break;
                case MessageBoxImage.Error:
                    path = "../../Resources/warning_px128.png";
                    break;
                default:
                    return;
            }

            Uri uri = new Uri(path, UriKind.RelativeOrAbsolute);
            img.Source = new BitmapImage(uri);
        }

        private void Ok_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
            this.Close();
        }

        private void No_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        /// <summary>
        /// Only a left-button press starts DragMove, because WPF requires that button to be down
        /// while the call runs.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
    }
}
