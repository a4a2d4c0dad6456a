/*
 * Modal editor for serial port settings. The constructor fills the choice lists, and
 * ShowDialog(owner, settings) puts the current settings into them and shows the window. The OK
 * handler checks the speed before the window closes. Settings are written back only after the
 * dialog returns true, and the speed used is the one the OK handler parsed.
 */
using System;
using System.IO.Ports;
using System.Windows;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Логика взаимодействия для ComPortWindow.xaml
    /// </summary>
    public partial class ComPortWindow : Window
    {
        /// <summary>
        /// Set by bOk_Click, and read by ShowDialog only after a true result, which happens only
        /// after a successful parse.
        /// </summary>
        int _speed;

        public ComPortWindow()
        {
            InitializeComponent();
            cbPort.ItemsSource = SerialPort.GetPortNames();
            // The speed is read back from cbSpeed.Text, not from SelectedItem, so the stored value
            // is whatever that text parses to as an int.
            cbSpeed.ItemsSource = new[] { "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" };
            cbParity.ItemsSource = Enum.GetValues(typeof(Parity));
            cbStopBits.ItemsSource = Enum.GetValues(typeof(StopBits));
            cbDataBits.ItemsSource = new[] { 5, 6, 7, 8 };
            cbHandshake.ItemsSource = Enum.GetValues(typeof(Handshake));
        }

        /// <summary>
        /// OK copies the fields into settings and returns true; cancel leaves settings unchanged.
        /// </summary>
        public bool ShowDialog(Window owner, SerialPortSettings settings)
        {
            Owner = owner;
            cbPort.Text = settings.Port;
            cbSpeed.Text = settings.Speed.ToString();
            cbParity.SelectedItem = settings.Parity;
            cbStopBits.SelectedItem = settings.StopBits;
            cbDataBits.SelectedItem = settings.DataBits;
            cbHandshake.SelectedItem = settings.HandShake;

            // This is true only when bOk_Click set DialogResult; closing any other way leaves
            // settings untouched.
            if (ShowDialog() != true)
            {
                return false;
            }
            settings.Port = cbPort.Text;
            settings.Speed = _speed;
            settings.Parity = (Parity)cbParity.SelectedItem;
            settings.StopBits = (StopBits)cbStopBits.SelectedItem;
            settings.DataBits = (int)cbDataBits.SelectedItem;
            settings.HandShake = (Handshake)cbHandshake.SelectedItem;
            return true;
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // Text that is not a number keeps the dialog open; for example, "9600" sets _speed to
            // 9600 and closes the dialog with true.
            if (!int.TryParse(cbSpeed.Text, out _speed))
            {
                MessageBox.Show(this, "Введите скорость!");
                return;
            }
            DialogResult = true;
        }
    }
}
