/*
 * Modal dialog for adding or editing a device's name, Modbus slave address and template.
 * CreateDevice builds a new active DeviceInfo from the fields. EditDevice preloads an existing
 * device and reinitialises it in place. Both rely on bOk_Click to validate the fields and to store
 * the parsed address in _address before the dialog returns true.
 */
using System;
using System.Windows;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Логика взаимодействия для DeviceWindow.xaml
    /// </summary>
    public partial class DeviceWindow : Window
    {
        /// <summary>
        /// The same array is the source of cbTemplate, so an index found in it is a valid
        /// SelectedIndex.
        /// </summary>
        DeviceConfig[] _templates = DeviceConfig.GetTempldates();
        int _address;

        public DeviceWindow()
        {
            InitializeComponent();
            cbTemplate.ItemsSource = _templates;
        }

        /// <summary>
        /// Returns the new device, or null when the dialog is cancelled.
        /// </summary>
        public DeviceInfo CreateDevice(MainWindow main, string name)
        {
            Owner = main;
            tbName.Text = name;
            // A new device starts at address 1 with the first template.
            tbAddress.Text = "1";
            cbTemplate.SelectedIndex = 0;

            if (ShowDialog() != true)
            {
                return null;
            }
            var device = new DeviceInfo() { MainWindow = main };
            device.Init(tbName.Text, _address, true, (DeviceConfig)cbTemplate.SelectedItem);
            return device;
        }

        /// <summary>
        /// An unchanged template keeps info.Config itself, so its values and an open settings tab
        /// stay.
        /// </summary>
        public void EditDevice(DeviceInfo info)
        {
            Owner = info.MainWindow;
            tbName.Text = info.Name;
            tbAddress.Text = info.DeviceNumber.ToString();
            // DeviceConfig.Equals matches templates by file name.
            cbTemplate.SelectedIndex = Array.IndexOf(_templates, info.Config);

            if (ShowDialog() == true)
            {
                var config = (DeviceConfig)cbTemplate.SelectedItem;
                // Active keeps its current value; only the name, address and template come from
                // the dialog.
                info.Init(tbName.Text, _address, info.Active, config.Equals(info.Config) ? info.Config : config);
            }
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(tbName.Text))
            {
                MessageBox.Show(this, "Введите название!");
                return;
            }
            // Modbus slave addresses run from 1 to 247, and 0 is broadcast, so "0" or "248" keeps
            // the dialog open.
            if (!int.TryParse(tbAddress.Text, out _address) || _address < 1 || _address > 247)
            {
                MessageBox.Show(this, "Введите адрес от 1 до 247!");
                return;
            }
            // This is reached in EditDevice when the device's template is not in the list, because
            // Array.IndexOf then gives -1 and nothing is selected.
            if (cbTemplate.SelectedItem == null)
            {
                MessageBox.Show(this, "Выберите шаблон!");
                return;
            }
            DialogResult = true;
        }
    }
}
