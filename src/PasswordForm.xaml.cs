/*
 * Small modal prompt that collects a password and hands it back through the Password field, with
 * DialogResult set to true. It is accepted either with the Login button or by pressing Enter in
 * the box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace QuameRo
{
    public partial class PasswordForm : Window
    {
        public bool bSuccess { get; set; }
        public string Password = "";

        public PasswordForm()
        {
            bSuccess = false;
            this.InitializeComponent();
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterOwner;
        }

        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            if (txtPassword.Password == "")
                return;

            Password = txtPassword.Password;
            // Setting DialogResult also closes the window and makes the caller's ShowDialog return
            // true.
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            txtPassword.Focus();
        }

        private void txtPassword_KeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return && txtPassword.Password != "")
            {
                Password = txtPassword.Password;
                DialogResult = true;
            }
        }
    }
}
