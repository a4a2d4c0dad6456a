using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// One frequency converter of the project: its template, its slide, sleep-bar button and
    /// settings tab on the UI side, and its Modbus RTU exchanges on the port side.
    /// </summary>
    public class DeviceInfo
    {
        public string Name { get; set; }
        /// <summary>
        /// Modbus slave address.
        /// </summary>
        public int DeviceNumber { get; set; }
        public bool Active { get; set; }
        public bool IsShow { get; set; }
        public bool IsShowSetting { get; set; }
        public DeviceConfig Config { get; set; }
        public MainWindow MainWindow { get; set; }
        public FCSlide SlideControl { get; set; }
        public Button ShowButton { get; set; }
        public TabItem SettingTab { get; set; }

        /// <summary>
        /// Outcome of the last exchange; written by the poll thread, read by the UI timer.
        /// </summary>
        private volatile ComminicationState _state = ComminicationState.None;
        private static readonly Random _random = new Random();

        private IEnumerable<SlideParam> AllSlideParams
        {
            get
            {
                var config = Config;
                return config.MainParams.Concat(config.SlideParams).Concat(config.Inputs).Concat(config.Outputs);
            }
        }

        public void Init(string name, int number, bool active, DeviceConfig config)
        {
            bool newConfig = Config != config;
            Name = name;
            DeviceNumber = number;
            Active = active;
            Config = config;
            // After an edit the existing slide and settings tab follow the new name and template.
            if (SlideControl != null)
            {
                SlideControl.Init(this);
            }
            if (SettingTab != null)
            {
                SettingTab.Header = Name;
                if (newConfig)
                {
                    ((FCConfigControl)SettingTab.Content).Init(this);
                }
            }
        }

        public void Show()
        {
            if (SlideControl == null)
            {
                SlideControl = new FCSlide();
                SlideControl.Init(this);
            }
            if (SlideControl.Parent == null)
            {
                MainWindow.MainSlidePanel.Children.Add(SlideControl);
            }
            if (ShowButton != null && ShowButton.Parent != null)
            {
                MainWindow.SleepPanel.Children.Remove(ShowButton);
            }
            IsShow = true;
            MainWindow.ProjectSave();
        }

        public void Hide()
        {
            if (SlideControl != null && SlideControl.Parent != null)
            {
                MainWindow.MainSlidePanel.Children.Remove(SlideControl);
            }
            if (ShowButton == null)
            {
                ShowButton = new Button() { Margin = new Thickness(2), Padding = new Thickness(4, 0, 4, 0) };
                ShowButton.Click += (sender, e) => Show();
            }
            ShowButton.Content = Name;
            if (ShowButton.Parent == null)
            {
                MainWindow.SleepPanel.Children.Add(ShowButton);
            }
            IsShow = false;
            MainWindow.ProjectSave();
        }

        public void Close()
        {
            MainWindow.DeleteDevice(this);
        }

        public void ShowSettings()
        {
            if (SettingTab == null)
            {
                var control = new FCConfigControl();
                control.Init(this);
                SettingTab = new TabItem() { Header = Name, Content = control };
                MainWindow.MainTabControl.Items.Add(SettingTab);
            }
            MainWindow.MainTabControl.SelectedItem = SettingTab;
            IsShowSetting = true;
            MainWindow.ProjectSave();
        }

        /// <summary>
        /// The closed control has stopped its workers, so the tab is forgotten and the next
        /// ShowSettings builds a fresh one.
        /// </summary>
        public void CloseSettingsTab()
        {
            if (SettingTab != null)
            {
                MainWindow.MainTabControl.Items.Remove(SettingTab);
                SettingTab = null;
            }
            IsShowSetting = false;
            MainWindow.ProjectSave();
        }

        public void OnTimer()
        {
            if (SlideControl == null)
            {
                return;
            }
            var state = _state;
            foreach (var p in AllSlideParams)
            {
                p.UpdateControl(state);
            }
            SlideControl.UpdateState(Active, state);
        }

        public void RunCmd(CommandType cmd)
        {
            MainWindow.RunCmd(this, cmd);
        }

        public int Update(List<ParamInfo> plist, int index)
        {
            return MainWindow.Update(this, plist, index);
        }

        public int WriteParam(ParamInfo p)
        {
            return MainWindow.WriteParam(this, p);
        }

        public bool WriteParamValue(int f, int reg, ushort data)
        {
            return MainWindow.WriteParam(this, f, reg, data);
        }

        /// <summary>
        /// One poll pass: every request of the template is read, and each register of the answer
        /// goes to the slide parameters and faults that watch it.
        /// </summary>
        public void Update(ManualResetEvent exitEvent, SerialPortContener port)
        {
            var config = Config;
            foreach (var request in config.Reqeusts)
            {
                if (exitEvent.WaitOne(0))
                {
                    return;
                }
                var data = ReadRegisters(port, (int)request.ModbusFunction, (int)request.RegNumber, (int)request.RegCount);
                for (int i = 0; i < request.RegCount; i++)
                {
                    int address = (int)request.RegNumber + i;
                    foreach (var p in AllSlideParams)
                    {
                        if (data != null)
                            p.UpdateValue(request.ModbusFunction, address, data[i]);
                        else
                            p.SetErrorValue(request.ModbusFunction, address);
                    }
                    foreach (var error in config.Errors)
                    {
                        if (data != null)
                            error.UpdateValue(request.ModbusFunction, address, data[i]);
                        else
                            error.SetErrorValue(request.ModbusFunction, address);
                    }
                }
            }
        }

        public int Update(ManualResetEvent exitEvent, SerialPortContener port, List<ParamInfo> plist, int index)
        {
            if (exitEvent.WaitOne(0))
            {
                return 0;
            }
            var p = plist[index];
            var data = ReadRegisters(port, p.ModbusReadFunction, p.ReadRegNumber, p.RegCount);
            if (data == null)
            {
                return 0;
            }
            p.SetValue(data, 0);
            return 1;
        }

        public int WriteParam(ManualResetEvent exitEvent, SerialPortContener port, ParamInfo p)
        {
            return WriteParam(exitEvent, port, p.ModbusWriteFunction, p.WriteRegNumber, p.ModbusValueU4.Value) ? 1 : 0;
        }

        public bool WriteParam(ManualResetEvent exitEvent, SerialPortContener port, int f, int reg, ushort data)
        {
            return !exitEvent.WaitOne(0) && WriteRegister(port, f, reg, data);
        }

        /// <summary>
        /// False when the template has no such command or the write fails.
        /// </summary>
        public bool RunCmd(SerialPortContener port, CommandType cmd)
        {
            var command = Config.Commands.Find(c => c.Type == cmd);
            return command != null && WriteRegister(port, (int)command.ModbusFunction, (int)command.RegNumber, (ushort)command.Value);
        }

        /// <summary>
        /// Simulation without a port: each slide parameter gets a random value between its
        /// MinValue and MaxValue, given as the raw register value (value / K).
        /// </summary>
        public void SimUpdate()
        {
            foreach (var p in AllSlideParams)
            {
                double min = p.MinValue ?? 0;
                double max = p.MaxValue ?? 100;
                double value = min + _random.NextDouble() * (max - min);
                ushort data = (ushort)(int)Math.Round(value / (p.K ?? 1));
                p.UpdateValue(p.ModbusFunction, (int)p.RegNumber, data);
            }
            _state = ComminicationState.Normal;
        }

        /// <summary>
        /// Reads count registers; null when the exchange fails.
        /// </summary>
        private ushort[] ReadRegisters(SerialPortContener port, int function, int reg, int count)
        {
            var request = new byte[] { (byte)DeviceNumber, (byte)function, (byte)(reg >> 8), (byte)reg, (byte)(count >> 8), (byte)count, 0, 0 };
            var answer = new byte[5 + 2 * count];
            if (!Exchange(port, request, answer))
            {
                return null;
            }
            var data = new ushort[count];
            for (int i = 0; i < count; i++)
            {
                data[i] = (ushort)((answer[3 + 2 * i] << 8) | answer[4 + 2 * i]);
            }
            return data;
        }

        /// <summary>
        /// Writes one register with function 6, or with function 16 as a block of one.
        /// </summary>
        private bool WriteRegister(SerialPortContener port, int function, int reg, ushort value)
        {
            var request = function == 16
                ? new byte[] { (byte)DeviceNumber, 16, (byte)(reg >> 8), (byte)reg, 0, 1, 2, (byte)(value >> 8), (byte)value, 0, 0 }
                : new byte[] { (byte)DeviceNumber, (byte)function, (byte)(reg >> 8), (byte)reg, (byte)(value >> 8), (byte)value, 0, 0 };
            return Exchange(port, request, new byte[8]);
        }

        /// <summary>
        /// Sends request (its last two bytes take the CRC) and reads an answer of answer.Length
        /// bytes. The port lock keeps the poll thread, settings reads and writes and commands
        /// from interleaving on the line. A wrong address, function, length, byte count or CRC,
        /// or an exception answer, is a failure.
        /// </summary>
        private bool Exchange(SerialPortContener port, byte[] request, byte[] answer)
        {
            ushort crc = Crc16(request, request.Length - 2);
            request[request.Length - 2] = (byte)crc;
            request[request.Length - 1] = (byte)(crc >> 8);
            lock (port)
            {
                try
                {
                    port.TryOpen();
                }
                catch (Exception ex)
                {
                    MainWindow.WriteToLog(ex);
                    _state = ComminicationState.PortError;
                    return false;
                }
                try
                {
                    port.DiscardInBuffer();
                    MainWindow.WriteToLog(false, request, request.Length);
                    port.Write(request, 0, request.Length);
                    int length = 0;
                    while (length < answer.Length)
                    {
                        length += port.Read(answer, length, answer.Length - length);
                        // An exception answer is 5 bytes long: address, function | 0x80, code, CRC.
                        if (length >= 5 && (answer[1] & 0x80) != 0)
                        {
                            break;
                        }
                    }
                    MainWindow.WriteToLog(true, answer, length);
                    bool isRead = request[1] == 3 || request[1] == 4;
                    if (length != answer.Length || answer[0] != request[0] || answer[1] != request[1]
                        || (isRead && answer[2] != length - 5)
                        || Crc16(answer, length - 2) != (answer[length - 2] | (answer[length - 1] << 8)))
                    {
                        _state = ComminicationState.ErrorResponse;
                        return false;
                    }
                    _state = ComminicationState.Normal;
                    return true;
                }
                catch (TimeoutException ex)
                {
                    MainWindow.WriteToLog(ex);
                    _state = ComminicationState.NotResponse;
                    return false;
                }
                catch (Exception ex)
                {
                    MainWindow.WriteToLog(ex);
                    _state = ComminicationState.Fault;
                    return false;
                }
            }
        }

        /// <summary>
        /// CRC-16/MODBUS: start 0xFFFF, reflected polynomial 0xA001.
        /// </summary>
        private static ushort Crc16(byte[] data, int length)
        {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0xA001) : (ushort)(crc >> 1);
                }
            }
            return crc;
        }
    }
}
