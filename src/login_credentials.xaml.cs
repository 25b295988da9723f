/*
 * Copies the entered email, password and device serial into static gl_var fields and closes the
 * window; empty boxes are copied as empty strings, and closing without the button leaves gl_var
 * unchanged.
 */
using System.Windows;
using System.Windows.Controls;

namespace torbedex
{
    /// <summary>
    /// Interaction logic for Login_Credentials.xaml
    /// </summary>
    public partial class Login_Credentials : Window
    {
        public Login_Credentials()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            gl_var.cloud_user = tb_email.Text;
            gl_var.cloud_password = tb_pass.Password;

            gl_var.device_serial =  tb_dev_ser.Text;
            this.Close();
        }
    }
}
