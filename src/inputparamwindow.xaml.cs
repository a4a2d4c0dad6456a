/*
 * Modal dialog for editing one device parameter and writing it back. ShowDialog(device, param)
 * stores both, parents the window to the device's main window and sets up the numeric editor from
 * the parameter. The OK handler then converts the entered value and writes it to the parameter's
 * register.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Логика взаимодействия для InputParamWindow.xaml
    /// </summary>
    public partial class InputParamWindow : Window
    {
        DeviceInfo _device;
        SlideParam _param;

        public InputParamWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Returns true only when the OK handler wrote successfully and set DialogResult.
        /// </summary>
        public bool ShowDialog(DeviceInfo device, SlideParam param)
        {
            _device = device;
            _param = param;

            Owner = device.MainWindow;
            pName.Text = param.Caption;

            nupValue.LoadFromParamInfo(param);
            nupValue.Value = param.DoubleValue;

            return ShowDialog() == true;
        }

        private void bOk_Click(object sender, RoutedEventArgs e)
        {
            // An empty field leaves the dialog open rather than writing anything.
            if (!nupValue.Value.HasValue)
            {
                MessageBox.Show(this, "Введите значение!");
                return;
            }

            double val = nupValue.Value.Value;
            // Only the low 16 bits of the raw value fit the register, e.g. 0x12345 becomes 0x2345.
            ushort mval = (ushort)(nupValue.ToModbusValue(val).Value & 0xffff);

            // If the write fails, DialogResult stays unset and the dialog stays open, so the user
            // can retry or cancel.
            if(_device.WriteParamValue((int)_param.WriteModbusFunction, (int)_param.RegNumber, mval))
            {
                DialogResult = true;
                Close();
            }
            else
                MessageBox.Show(this, "Ошибка записи значения", "", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
