/*
 * Main window of the monitor: it owns the serial port wrapper, the port settings, the project of
 * devices and a log file beside the executable. A polling thread, Worker, updates every active,
 * shown device about every 100 ms, either through the port or through SimUpdate in simulation
 * mode. A 250 ms UI timer lets devices and configuration tabs refresh on the UI thread. Commands
 * and parameter writes go through RunCmd, Update and WriteParam, which pass the shared port and
 * the exit event on to the device. Closing the window sets the exit event to stop the worker and
 * then saves the project.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Логика взаимодействия для MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The log, port-settings and default-project paths all sit in the application's base
        /// folder, whatever the working directory is.
        /// </summary>
        string _filename = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrequencyConverterMonitor.log"));
        string _comPortSetttingFileName = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrequencyConverterMonitor.PortSettings.xml"));
        string _defaulProjectFileName = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "FrequencyConverterMonitor.project.fcmprj"));
        DispatcherTimer dispatcherTimer;
        Thread _workerThread;
        /// <summary>
        /// Counter for default device names. It goes up on each create attempt, so a cancelled
        /// dialog still uses up a number.
        /// </summary>
        int deviceNumber = 0;
        SerialPortContener _comPort = null;

        public MainWindow()
        {
            InitializeComponent();

            // The timer runs on the UI thread. On each tick every project device gets OnTimer, and
            // every tab holding an FCConfigControl gets OnTime.
            dispatcherTimer = new DispatcherTimer();
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 250);
            dispatcherTimer.Start();

            // Settings are read before the port wrapper is built, so it starts with them. An
            // unreadable file is ignored and the defaults stay.
            try
            {
                if (System.IO.File.Exists(_comPortSetttingFileName))
                {
                    var doc = new XmlDocument();
                    doc.Load(_comPortSetttingFileName);
                    _portSettings.LoadFromXml(doc.DocumentElement);
                }
            }
            catch
            { }
            _comPort = new SerialPortContener(this, _portSettings);
            // The worker starts before the project is loaded, so its first passes may find no
            // devices.
            _workerThread = new Thread(Worker);
            _workerThread.Start();

            _project.Owner = this;
            // ProjectInfo.Load catches its own errors, so a missing default file leaves an empty
            // project.
            _project.Load(_defaulProjectFileName);

            miFileLog.IsChecked = _portSettings.UseLog;
        }

        protected override void OnClosed(EventArgs e)
        {
            // Setting the event first lets Worker leave its wait loop; the project is saved after
            // the base close handling.
            _exitEvent.Set();
            base.OnClosed(e);
            _project.Save();
        }

        /// <summary>
        /// Set once, on close. Worker polls it, and it is also passed along with device reads and
        /// writes.
        /// </summary>
        ManualResetEvent _exitEvent = new ManualResetEvent(false);
        SerialPortSettings _portSettings = new SerialPortSettings();
        ProjectInfo _project = new ProjectInfo();

        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            foreach (var device in _project.Devices)
            {
                device.OnTimer();
            }

            foreach (TabItem stab in MainTabControl.Items)
            {
                var stabContent = stab.Content as FCConfigControl;
                if (stabContent != null)
                {
                    stabContent.OnTime();
                }
            }
        }

        public bool IsSimMode { get; set; }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var dwin = new DeviceWindow();
            var device = dwin.CreateDevice(this, "ПЧ #" + (++deviceNumber));
            // Null means the dialog produced no device. Otherwise the device is shown, added, and
            // the project saved at once.
            if (device != null)
            {
                device.Show();
                _project.Add(device);
                _project.Save();
            }
        }

        public void DeleteDevice(DeviceInfo info)
        {
            _project.Remove(info);
            // Each view is removed only if it is currently attached, so a device whose views were
            // never placed passes through here without error.
            if (info.ShowButton != null && info.ShowButton.Parent != null)
            {
                SleepPanel.Children.Remove(info.ShowButton);
            }
            if (info.SlideControl != null && info.SlideControl.Parent != null)
            {
                MainSlidePanel.Children.Remove(info.SlideControl);
            }

            if (info.SettingTab != null && info.SettingTab.Parent != null)
            {
                MainTabControl.Items.Remove(info.SettingTab);
            }
            _project.Save();
        }

        public void ProjectSave()
        {
            _project.Save();
        }

        private void MenuItem_Click_1(object sender, RoutedEventArgs e)
        {
            var win = new ComPortWindow();
            // The settings are saved and applied only when the dialog reports acceptance.
            if (win.ShowDialog(this, _portSettings))
            {
                SavePortSetting();
            }
        }

        /// <summary>
        /// The new settings are applied to the live port before the file is written. A failure is
        /// shown to the user, and the file then stays unchanged.
        /// </summary>
        private void SavePortSetting()
        {
            try
            {
                var doc = new XmlDocument();
                doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<portsettings/>");
                _portSettings.SaveToXml(doc.DocumentElement);
                _comPort.SetSettings(_portSettings);
                doc.Save(_comPortSetttingFileName);
            }
            catch (Exception e)
            {
                MessageBox.Show(this, "Ошибка сохранения настроек порта:\r\n" + e.Message, "Ошибка", MessageBoxButton.OK);
            }
        }

        public void WriteOpenPort(SerialPort port)
        {
            try
            {
                if (_portSettings.UseLog)
                {
                    using (StreamWriter writer = new StreamWriter(_filename, true, Encoding.UTF8))
                    {
                        // The placeholders are indexed, so {4}, {5} and {6} take DataBits,
                        // Handshake and StopBits from the argument list, and StopBits is printed
                        // before DataBits.
                        writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff}] OPEN('{1}', BaudRate:{2}, Parity:{3}, StopBits:{6}, DataBits:{4} Handshake:{5})",
                                         DateTime.Now, port.PortName, port.BaudRate, port.Parity, port.DataBits, port.Handshake, port.StopBits);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Appends one timestamped line per transfer: "&lt;&lt;" when bIn is true, "&gt;&gt;"
        /// otherwise, then the first leng bytes in hex. The file is reopened for each line, and any
        /// I/O error is dropped so logging does not interrupt port traffic.
        /// </summary>
        public void WriteToLog(bool bIn, byte[] data, int leng)
        {
            try
            {
                if (_portSettings.UseLog)
                {
                    using (StreamWriter writer = new StreamWriter(_filename, true, Encoding.UTF8))
                    {
                        writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1} {2}", DateTime.Now, bIn ? "<<" : ">>", BytesToString(data, leng));
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        public void WriteToLog(string message)
        {
            try
            {
                if (_portSettings.UseLog)
                {
                    using (StreamWriter writer = new StreamWriter(_filename, true, Encoding.UTF8))
                    {
                        writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff}] {1}", DateTime.Now, message);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Same pattern as the other overloads. The exception is formatted with ToString, so its
        /// type, message and stack trace all go into the line.
        /// </summary>
        public void WriteToLog(Exception ex)
        {
            try
            {
                if (_portSettings.UseLog)
                {
                    using (StreamWriter writer = new StreamWriter(_filename, true, Encoding.UTF8))
                    {
                        writer.WriteLine("[{0:yyyy-MM-dd HH:mm:ss.fff}] Ошибка: {1}", DateTime.Now, ex);
                    }
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Returns uppercase hex with two digits per byte and no separators, covering the first
        /// leng bytes. For example, {0x01, 0x03, 0xA0} with leng 3 gives "0103A0". leng 0 gives "",
        /// null data gives null, and a leng beyond data.Length throws IndexOutOfRangeException.
        /// </summary>
        public static string BytesToString(byte[] data, int leng)
        {
            var strData = new StringBuilder();
            if (data == null)
            {
                return null;
            }
            for (int i = 0; i < leng; i++)
            {
                strData.Append(data[i].ToString("X2"));
            }
            return strData.ToString();
        }

        public void RunCmd(DeviceInfo info, CommandType cmd)
        {
            try
            {
                bool result;
                // The lock on the port wrapper covers both opening the port and running the
                // command, so other code locking the same object can't interleave its traffic.
                lock (_comPort)
                {
                    _comPort.TryOpen();
                    result = info.RunCmd(_comPort, cmd);
                }

                // A false result and a thrown exception each show their own message.
                if (!result)
                {
                    MessageBox.Show(this, "Не удалось записать значение в прибор!", info.Name, MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch
            {
                MessageBox.Show(this, "Ошибка записи значения в прибор!", info.Name, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// These wrappers hand the device the shared port wrapper and the window's exit event.
        /// </summary>
        internal int Update(DeviceInfo deivce, List<ParamInfo> plist, int index)
        {
            return deivce.Update(_exitEvent, _comPort, plist, index);
        }

        internal int WriteParam(DeviceInfo deviceInfo, ParamInfo pInfo)
        {
            return deviceInfo.WriteParam(_exitEvent, _comPort, pInfo);
        }

        public bool WriteParam(DeviceInfo deviceInfo, int f, int reg, ushort data)
        {
            return deviceInfo.WriteParam(_exitEvent, _comPort, f, reg, data);
        }

        private void Worker()
        {
            var devices = new List<DeviceInfo>();
            // WaitOne(100) returns true once _exitEvent is set, which ends the loop; otherwise it
            // pauses 100 ms between passes.
            while (!_exitEvent.WaitOne(100))
            {
                try
                {
                    // The list is rebuilt on every pass, so devices that are added, hidden or
                    // deactivated take effect on the next pass.
                    devices.Clear();
                    foreach (var di in _project.Devices)
                    {
                        if (di.Active && di.IsShow) devices.Add(di);
                    }

                    // In simulation mode no port is used, and the pass ends after SimUpdate.
                    if (devices.Count > 0 && IsSimMode)
                    {
                        foreach (var d in devices)
                        {
                            d.SimUpdate();
                        }
                        continue;
                    }
                    // Nothing is polled without a configured port name. An exception from one
                    // device ends this pass, so the devices after it wait for the next pass.
                    if (devices.Count > 0 && !string.IsNullOrEmpty(_portSettings.Port))
                    {
                        try
                        {
                            foreach (var d in devices)
                            {
                                d.Update(_exitEvent, _comPort);
                            }
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                    }
                }
                catch
                { }
            }
        }

        private void miExit_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void miCreateProject_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".fcmprj"; // Default file extension
            saveFileDialog.Filter = "*.fcmprj|*.fcmprj";

            var result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                // The new name is set before Clear and Save, so the empty project is written to
                // the chosen file.
                _project.FileName = saveFileDialog.FileName;
                _project.Clear();
                _project.Save();
            }
        }

        private void miOpenProject_Click(object sender, RoutedEventArgs e)
        {
            var openDialog = new Microsoft.Win32.OpenFileDialog();
            openDialog.DefaultExt = ".fcmprj"; // Default file extension
            openDialog.Filter = "*.fcmprj|*.fcmprj";

            // Show open file dialog box
            var result = openDialog.ShowDialog();

            // Process open file dialog box results 
            if (result == true)
            {
                _project.Load(openDialog.FileName);
            }
        }

        private void miSaveProject_Click(object sender, RoutedEventArgs e)
        {
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            saveFileDialog.DefaultExt = ".fcmprj"; // Default file extension
            saveFileDialog.Filter = "*.fcmprj|*.fcmprj";

            var result = saveFileDialog.ShowDialog();

            if (result == true)
            {
                // SaveAs also switches the project's file, so later saves go there.
                _project.SaveAs(saveFileDialog.FileName);
            }
        }

        private void miSimMode_Click(object sender, RoutedEventArgs e)
        {
            // Worker reads the flag on its next pass.
            IsSimMode = !IsSimMode;
            miSimMode.IsChecked = IsSimMode;
        }

        private void miFileLog_Click(object sender, RoutedEventArgs e)
        {
            miFileLog.IsChecked = !miFileLog.IsChecked;
            // The log choice is stored with the port settings, and saving them also reapplies them
            // to the port.
            _portSettings.UseLog = miFileLog.IsChecked;
            SavePortSetting();
        }

        private void miCleareProject_Click(object sender, RoutedEventArgs e)
        {
            _project.Clear();
            _project.Save();
        }

        private void MainTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Visibility doubles as the record of whether FCSettings is in the menu. The item is
            // inserted at position 2 only once and removed when another tab is chosen; Remove does
            // nothing when the item is absent.
            var tabItem = (TabItem)MainTabControl.SelectedItem;
            if (tabItem?.Content is FCConfigControl)
            {
                if (FCSettings.Visibility != Visibility.Visible)
                {
                    FCSettings.Visibility = Visibility.Visible;
                    mMenu.Items.Insert(2, FCSettings);
                }
            }
            else
            {
                FCSettings.Visibility = Visibility.Hidden;
                mMenu.Items.Remove(FCSettings);

            }
        }

        /// <summary>
        /// The FCSettings handlers forward to the selected tab's FCConfigControl and do nothing
        /// when that tab holds other content.
        /// </summary>
        private void miFSClose_Click(object sender, RoutedEventArgs e)
        {
            var tabItem = MainTabControl.SelectedItem as TabItem;
            var content = tabItem.Content as FCConfigControl;
            if (content != null)
            {
                content.CloseTab();
            }
        }

        private void miFSOpen_Click(object sender, RoutedEventArgs e)
        {
            var tabItem = MainTabControl.SelectedItem as TabItem;
            var content = tabItem.Content as FCConfigControl;
            if (content != null)
            {
                content.LoadFromFile();
            }
        }

        private void miFSSave_Click(object sender, RoutedEventArgs e)
        {
            var tabItem = MainTabControl.SelectedItem as TabItem;
            var content = tabItem.Content as FCConfigControl;
            if (content != null)
            {
                content.SaveToFile();
            }
        }

        private void miFSWrite_Click(object sender, RoutedEventArgs e)
        {
            var tabItem = MainTabControl.SelectedItem as TabItem;
            var content = tabItem.Content as FCConfigControl;
            if (content != null)
            {
                content.WriteDeviceConfigs();
            }
        }

        private void miFSRead_Click(object sender, RoutedEventArgs e)
        {
            var tabItem = MainTabControl.SelectedItem as TabItem;
            var content = tabItem.Content as FCConfigControl;
            if (content != null)
            {
                content.ReadDeviceConfigs();
            }
        }
    }
}
