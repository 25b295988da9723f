/*
 * Lets the user choose a serial port. The constructor fills a combo box with the system's port
 * names, skipping duplicates. sel_port copies the chosen name into the static gl_var.port and
 * closes the window, or shows an error box and stays open if none is chosen.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using MessageBox=System.Windows.MessageBox;

namespace torbedex
{
    public static class gl_var
    {
        /// <summary>
        /// port stays an empty string until a port is picked.
        /// </summary>
        public static string port = "";
        public static string StringStorage;
        public static string cloud_user = "";
        public static string cloud_password = "";
        public static string device_serial = "";
    }

    public partial class port_picker : Window
    {
        readonly SerialPort comport = new SerialPort();
        public port_picker()
        {
            InitializeComponent();
            cboCOM.Items.Clear();
            foreach (string s in SerialPort.GetPortNames())
            {
                if (!cboCOM.Items.Contains(s))
                    cboCOM.Items.Add(s);
            }
        }

        private void sel_port(object sender, RoutedEventArgs e)
        {
            if (cboCOM.SelectedIndex == -1)
            {
                System.Windows.MessageBox.Show("لطفا  شماره پورت را انتخاب نمایید", "خطا", MessageBoxButton.OK, MessageBoxImage.Hand);
                return;
            }
            gl_var.port = cboCOM.Text;
            Close();
        }        
        
    }
}
