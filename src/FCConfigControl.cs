/*
 * Builds an editor grid for a device's configuration parameters and moves their values between the
 * editors, the device and text files. Init must run first: it creates one caption border and one
 * value border per parameter and stores them on the ParamInfo, and the group buttons only re-place
 * those same borders in ValueGrid. Reading and writing run on a thread-pool worker that talks to
 * the device, while OnTime, running under the same lock as the start methods, turns the worker's
 * volatile state into progress, error text and control refreshes. Editor events share the
 * _isUpdate flag so that refreshing all controls after one edit does not fire the handlers again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace FrequencyConverterMonitor
{
    public partial class FCConfigControl : UserControl
    {
        /// <summary>
        /// Device whose Config supplies the groups and parameters; also used for register access,
        /// logging and dialog ownership.
        /// </summary>
        private DeviceInfo Device = null;
        /// <summary>
        /// Same list object as Device.Config.Params, shared with the worker threads, which index it
        /// by position.
        /// </summary>
        private List<ParamInfo> _params = null; //параметры конфигурации
        private Brush bBlack = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 0, 0)); //цвет линий границ

        /// <summary>
        /// Re-entry guard: true while controls are being built or refreshed, so editor events
        /// raised by those changes are ignored.
        /// </summary>
        private bool _isUpdate = false;
        private TextBox _lastEditTextBox = null;

        public FCConfigControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Rebuilds the group buttons and every parameter's editor; each editor's Tag is its
        /// ParamInfo and the ParamInfo keeps a reference back to the editor.
        /// </summary>
        public void Init(DeviceInfo device)
        {
            Device = device;
            LeftPanel.Children.Clear();

            // The "Все" button's Tag is Device.Config, so GroupButton_Click ends up showing
            // Config.Params, the full list.
            Button button_all = new Button() { Content = "Все", Tag = Device.Config, Margin = new Thickness(3) };
            button_all.Click += GroupButton_Click;
            LeftPanel.Children.Add(button_all);

            // Set before any editor exists so that SelectedIndex and item changes made while
            // building cannot run UpdateControls on half-built parameters.
            _isUpdate = true;
            foreach (ParamGroup group in Device.Config.Groups)
            {
                Button button = new Button() { Content = group.Name, Tag = group, Margin = new Thickness(3) };
                button.Click += GroupButton_Click;
                LeftPanel.Children.Add(button);
            }
            _params = device.Config.Params;
            // The progress total equals the parameter count; ReadRequest stops at this index and
            // OnTime divides by it.
            _allReadCount = _params.Count;
            foreach (ParamInfo p in _params)
            {
                // Both borders are created once here and kept on the parameter, so switching
                // groups moves existing controls instead of creating new ones.
                Border borderCaption = new Border() { BorderThickness = new Thickness(1), BorderBrush = bBlack };
                Border borderValue = new Border() { BorderThickness = new Thickness(1), BorderBrush = bBlack };
                p.BorderCaptionControl = borderCaption;
                p.BorderValueControl = borderValue;
                TextBlock caption = new TextBlock() { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(3) };
                caption.Text = p.Name + ". " + p.Caption;
                borderCaption.Child = caption;

                if (p.Type == ParamType.Numeric)
                {
                    NumericUpDown nud = new NumericUpDown();
                    nud.Tag = p;
                    nud.LoadFromParamInfo(p);
                    nud.ChangedValue += Editor_ChangedValue;
                    borderValue.Child = nud;
                    p.ValueControlEditor = nud;
                }
                if (p.Type == ParamType.List)
                {
                    ComboBox combobox = new ComboBox();
                    foreach (ParamValue v in p.Values)
                    {
                        combobox.Items.Add(v);
                    }
                    // An empty value list leaves the box with no selection instead of failing on
                    // index 0.
                    if (combobox.Items.Count > 0)
                        combobox.SelectedIndex = 0;
                    combobox.Tag = p;
                    combobox.SelectionChanged += Editor_SelectionChanged;
                    combobox.TextInput += Editor_TextInput;
                    // Only the plain List editor accepts typed text; the List2 boxes below stay
                    // selection-only.
                    combobox.IsEditable = true;
                    combobox.Margin = new Thickness(1);
                    borderValue.Child = combobox;
                    p.ComboBoxValueControl = combobox;
                }
                if (p.Type == ParamType.BitList)
                {
                    BitComboBox combobox = new BitComboBox();
                    foreach (ParamValue v in p.Values)
                    {
                        combobox.ItemsSource.Add(new SelectableObject(v));
                    }
                    combobox.Tag = p;
                    combobox.SelectionChanged += BitEditor_SelectionChanged;
                    combobox.TextInput += Editor_TextInput;
                    combobox.Margin = new Thickness(1);
                    borderValue.Child = combobox;
                    p.BitControl = combobox;
                }
                // List2 splits one parameter across GroupCount combo boxes: box i receives the
                // values whose Group equals 10 to the power i, so with GroupCount 3 the boxes take
                // groups 1, 10 and 100.
                if (p.Type == ParamType.List2)
                {
                    for (int i = 0; i < p.GroupCount; i++)
                    {
                        ComboBox combobox = new ComboBox();
                        int group = (int)(Math.Pow(10, i));
                        foreach (ParamValue v in p.Values)
                        {
                            if (v.Group == group)
                                combobox.Items.Add(v);
                        }
                        if (combobox.Items.Count > 0)
                            combobox.SelectedIndex = 0;
                        combobox.Tag = p;
                        combobox.SelectionChanged += Editor_SelectionChanged;
                        combobox.TextInput += Editor_TextInput;
                        combobox.Margin = new Thickness(1);
                        if(p.ComboBoxValueControlList == null)
                            p.ComboBoxValueControlList = new List<ComboBox>();
                        // The first box is also stored as ComboBoxValueControl, so code that looks
                        // for a single combo box finds box 0.
                        if (p.ComboBoxValueControlList.Count == 0)
                            p.ComboBoxValueControl = combobox;
                        p.ComboBoxValueControlList.Add(combobox);
                    }
                    {
                        // The boxes are stacked vertically in one cell; GroupButton_Click gives
                        // such a row 28 pixels per box.
                        StackPanel sp = new StackPanel();
                        sp.Orientation = System.Windows.Controls.Orientation.Vertical;
                        sp.VerticalAlignment = System.Windows.VerticalAlignment.Center;
                        foreach (ComboBox cb in p.ComboBoxValueControlList)
                        {
                            sp.Children.Add(cb);
                        }
                        borderValue.Child = sp;
                    }
                }
            }
            // A null sender makes GroupButton_Click fall back to the full parameter list.
            GroupButton_Click(null, null);
            _isUpdate = false;
        }
        /// <summary>
        /// Bit-list changes only trigger a full refresh; unlike the other handlers it does not call
        /// TextInputValue on the parameter.
        /// </summary>
        private void BitEditor_SelectionChanged(object sender, EventArgs e)
        {
            if (_isUpdate)
                return;
            try
            {
                _isUpdate = true;
                UpdateControls();
            }
            finally
            {
                _isUpdate = false;
            }
        }
        /// <summary>
        /// Refreshes every parameter from its editor and then pushes state back into the numeric
        /// editors; UpdateParamInfo runs over the whole list twice before the numeric editors are
        /// told to update.
        /// </summary>
        public void UpdateControls()
        {
            foreach (ParamInfo p in _params)
            {
                p.UpdateParamInfo();
            }
            foreach (ParamInfo p in _params)
            {
                p.UpdateParamInfo();
            }
            foreach (ParamInfo p in _params)
            {
                if (p.ValueControlEditor != null)
                    p.ValueControlEditor.UpdateParamInfo(true);
            }
        }
        /// <summary>
        /// Typed text is taken into the parameter before the refresh, under the guard so the
        /// resulting control changes are ignored.
        /// </summary>
        private void Editor_TextInput(object sender, TextCompositionEventArgs e)
        {
            if (_isUpdate)
                return;
            try
            {
                _isUpdate = true;
                ((sender as ComboBox).Tag as ParamInfo).TextInputValue();
                UpdateControls();
            }
            finally
            {
                _isUpdate = false;
            }
        }
        /// <summary>
        /// Raised by NumericUpDown; only the full refresh is needed.
        /// </summary>
        private void Editor_ChangedValue(object sender, EventArgs e)
        {
            if (_isUpdate)
                return;
            try
            {
                _isUpdate = true;
                UpdateControls();
            }
            finally
            {
                _isUpdate = false;
            }
        }
        /// <summary>
        /// Same as Editor_TextInput, for a selection made from the list; the try/finally clears the
        /// guard even if the parameter update throws.
        /// </summary>
        private void Editor_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_isUpdate)
                return;
            try
            {
                _isUpdate = true;
                ((sender as ComboBox).Tag as ParamInfo).TextInputValue();
                UpdateControls();
            }
            finally
            {
                _isUpdate = false;
            }
        }
        /// <summary>
        /// Passes the text box content to its parameter and remembers the box in _lastEditTextBox.
        /// </summary>
        private void Editor_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox cb = (TextBox)sender;
            (cb.Tag as ParamInfo).TextInputValue();
            _lastEditTextBox = cb;
        }

        /// <summary>
        /// Read and Write mean a worker is running; the End and Error values are left by the worker
        /// for OnTime to report, after which OnTime sets None.
        /// </summary>
        private enum WorkType { None, Read, ReadError, ReadEnd, Write, WriteError, WriteEnd };
        /// <summary>
        /// Written by the worker threads and read by OnTime, hence volatile.
        /// </summary>
        private volatile WorkType _isWork = WorkType.None;
        /// <summary>
        /// Filled by the worker with one line per failed register and shown by OnTime.
        /// </summary>
        private string _errorMessage = string.Empty;
        private volatile int _allReadCount = 100;
        /// <summary>
        /// Counts parameters already read or processed for writing; OnTime turns it into the
        /// progress percentage.
        /// </summary>
        private volatile int _readCount = 0;
        /// <summary>
        /// Once set by CloseTab, the workers return at their next per-parameter check.
        /// </summary>
        private volatile bool _isClose = false;

        /// <summary>
        /// Periodic UI step, under the same lock as ReadDeviceConfigs and WriteDeviceConfigs, that
        /// turns the worker's result into visible state.
        /// </summary>
        internal void OnTime()
        {
            lock (this)
            {
                // After a read, successful or not, the editors are refreshed from the values that
                // did arrive; after a write no refresh is done.
                if (_isWork == WorkType.ReadEnd || _isWork == WorkType.ReadError)
                {
                    gLoadGrid.Visibility = Visibility.Hidden;
                    if (_isWork == WorkType.ReadError)
                    {
                        gErrorGrid.Visibility = Visibility.Visible;
                        tErrorText.Text = "Ошибка загрузки конфигурации!\r\n" + _errorMessage;
                    }
                    _isWork = WorkType.None;
                    _errorMessage = string.Empty;
                    UpdateControls();
                }
                else if (_isWork == WorkType.WriteEnd || _isWork == WorkType.WriteError)
                {
                    gLoadGrid.Visibility = Visibility.Hidden;
                    if (_isWork == WorkType.WriteError)
                    {
                        gErrorGrid.Visibility = Visibility.Visible;
                        tErrorText.Text = "Ошибка записи конфигурации в прибор!\r\n" + _errorMessage;
                        _errorMessage = string.Empty;
                    }
                    _isWork = WorkType.None;
                }
                else if (_isWork == WorkType.Read || _isWork == WorkType.Write)
                {
                    // Integer percentage: 37 of 148 parameters gives 3700 / 148 = 25.
                    pLoadProgressBar.Value = (_readCount * 100) / _allReadCount;
                }
                // Parameters flagged as changed get their editors updated on every tick, whatever
                // the work state.
                if (_params != null)
                {
                    foreach (ParamInfo p in _params)
                    {
                        if (p.IsChanged)
                            p.UpdateControl();
                    }
                }
            }
        }
        /// <summary>
        /// Starts a device read: resets progress, shows the loading panel, hides any old error and
        /// queues ReadRequest.
        /// </summary>
        public void ReadDeviceConfigs()
        {
            lock (this)
            {
                _isWork = WorkType.Read;
                _readCount = 0;
                pLoadProgressBar.Minimum = 0;
                pLoadProgressBar.Maximum = 100;
                pLoadProgressBar.Value = 0;
                tbLoadText.Text = "Загрузка конфигурации";
                gLoadGrid.Visibility = Visibility.Visible;
                gErrorGrid.Visibility = Visibility.Hidden;
                System.Threading.ThreadPool.QueueUserWorkItem(ReadRequest, this);
            }
        }
        /// <summary>
        /// Worker: reads parameters in blocks starting at index n; Device.Update returns how many
        /// were read, and 0 means the read failed.
        /// </summary>
        protected void ReadRequest(object state)
        {
            try
            {
                int badCount = 0;
                int n = 0;
                while (n < _allReadCount)
                {
                    if (_isClose)
                        return;
                    int nr = 0;
                    // Each block gets up to three tries before it counts as failed.
                    for (int i = 0; i < 3; i++)
                    {
                        nr = Device.Update(_params, n);
                        if (nr != 0)
                            break;
                    }

                    // A block that fails all three tries is added to the error text and the log,
                    // with its register number as four hex digits.
                    if (nr == 0)
                    {
                        _errorMessage += string.Format("Ошибка чтения регистра '{0}\r\n", _params[n].Name);
                        Device.MainWindow.WriteToLog(string.Format("Ошибка чтения регистра '{0}' 0x{1}", _params[n].Name, _params[n].ReadRegNumber.ToString("X4")));
                        if (badCount < 0)
                        {
                            badCount++;
                            nr = 1;
                        }
                        else
                        {
                            _isWork = WorkType.ReadError;
                            return;
                        }
                    }
                    // Advances by the count actually read, e.g. a block of 4 from index 10 moves n
                    // to 14 and adds 4 to the progress count.
                    n += nr;
                    _readCount += nr;
                }
                _isWork = WorkType.ReadEnd;
                return;
            }
            catch
            {
                _isWork = WorkType.ReadError;
                return;
            }
            finally
            {
                // Any exit other than a full read, including the early return after CloseTab, is
                // reported as ReadError.
                if (_isWork != WorkType.ReadEnd)
                    _isWork = WorkType.ReadError;
            }
        }
        /// <summary>
        /// UpdateInputValue runs on every parameter first, before the worker reads their values on
        /// another thread.
        /// </summary>
        public void WriteDeviceConfigs()
        {
            lock (this)
            {
                foreach (ParamInfo p in _params)
                {
                    p.UpdateInputValue();
                }
                _isWork = WorkType.Write;
                _readCount = 0;
                pLoadProgressBar.Minimum = 0;
                pLoadProgressBar.Maximum = 100;
                pLoadProgressBar.Value = 0;
                tbLoadText.Text = "Запись конфигурации";
                gLoadGrid.Visibility = Visibility.Visible;
                gErrorGrid.Visibility = Visibility.Hidden;
                System.Threading.ThreadPool.QueueUserWorkItem(WriteRequest, this);
            }
        }
        /// <summary>
        /// Worker: writes each writable parameter in list order and stops at the first parameter
        /// whose write fails three times.
        /// </summary>
        public void WriteRequest(object v)
        {
            try
            {
                foreach (ParamInfo p in _params)
                {
                    if (_isClose)
                        return;
                    // Parameters with no value or marked ReadOnly are skipped, as are those whose
                    // value equals NoWriteValue; skipped ones still advance the progress count.
                    if (p.ModbusValue.HasValue && (!p.ReadOnly))
                    {
                        if (p.NoWriteValue.HasValue && p.NoWriteValue.Value == p.ModbusValueU4)
                            continue;
                        int i = 0;
                        int nr = 0;
                        // Up to three tries; each failed try is logged with the write register
                        // number.
                        while (i < 3 && nr == 0)
                        {
                            nr = Device.WriteParam(p);
                            if (nr == 0)
                            {
                                Device.MainWindow.WriteToLog(string.Format("Ошибка записи в регистр '{0}' 0x{1}", p.Name, p.WriteRegNumber.ToString("X4")));
                                i++;
                            }
                        }

                        if (nr == 0)
                        {
                            _errorMessage += string.Format("Ошибка записи в регистр'{0}'\r\n", p.Name);
                            _isWork = WorkType.WriteError;
                            return;
                        }
                    }
                    _readCount++;
                }
                _isWork = WorkType.WriteEnd;
                return;
            }
            catch
            {
                _isWork = WorkType.WriteError;
                return;
            }
            finally
            {
                // As in ReadRequest, stopping early for any reason leaves WriteError for OnTime.
                if (_isWork != WorkType.WriteEnd)
                    _isWork = WorkType.WriteError;
            }
        }

        /// <summary>
        /// Saves all parameters as delimited text: a semicolon for .csv names, any letter case, and
        /// a tab otherwise, with a header row first.
        /// </summary>
        public void SaveToFile()
        {
            try
            {
                var ofd = new Microsoft.Win32.SaveFileDialog();
                ofd.Filter = "*.txt|*.txt|*.csv|*.csv|*.*|*.*";
                if (ofd.ShowDialog(Device.MainWindow) == true)
                {
                    string d = ofd.FileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase) ? ";" : "\t";
                    using (StreamWriter sw = new StreamWriter(ofd.FileName, false, Encoding.UTF8))
                    {
                        sw.Write(string.Format("ParamName{0}", d));
                        sw.Write(string.Format("RegNumber{0}", d));
                        sw.Write(string.Format("HexValue{0}", d));
                        sw.Write(string.Format("ParamCaption{0}", d));
                        sw.WriteLine();
                        foreach (ParamInfo p in _params)
                        {
                            // Makes the parameter's value match its editor before the value is
                            // written out.
                            p.UpdateInputValue();
                            sw.Write(string.Format("{0}{1}", p.Name, d));
                            sw.Write(string.Format("{0}{1}", p.ReadRegNumber.ToString("X4"), d));
                            // Value as at least four hex digits, or an empty field when the
                            // parameter has none; every field, the last included, is followed by
                            // the delimiter.
                            sw.Write(string.Format("{0}{1}", p.ModbusValueU4 == null ? null : p.ModbusValueU4.Value.ToString("X4"), d));
                            sw.Write(string.Format("{0}{1}", p.Caption, d));
                            sw.WriteLine();
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(Device.MainWindow, "Ошибка при сохранение данных в файл:\r\n" + e.ToString(), "Ошибка", MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Loads values saved by SaveToFile, matching each row to parameters by both register
        /// number and name.
        /// </summary>
        public void LoadFromFile()
        {
            try
            {
                var ofd = new Microsoft.Win32.OpenFileDialog();
                ofd.Filter = "*.txt|*.txt|*.csv|*.csv|*.*|*.*";
                if (ofd.ShowDialog(Device.MainWindow) == true)
                {
                    string d = ofd.FileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase) ? ";" : "\t";
                    using (StreamReader sr = new StreamReader(ofd.FileName, Encoding.UTF8))
                    {
                        string str = sr.ReadLine();
                        int c = 0;
                        // Every value is cleared first, so parameters with no matching row or with
                        // an empty value field end up with no value.
                        foreach (ParamInfo p in _params)
                        {
                            p.SetValue(null, 0);
                        }
                        // Reading stops at end of file or at the first empty line.
                        while (!string.IsNullOrEmpty(str))
                        {
                            // At most four fields, so a caption containing the delimiter stays in
                            // field 3: "P1.01;0010;00FF;Caption;" gives register 0x0010 = 16 and
                            // value 0x00FF = 255.
                            string[] string_list = str.Split(new string[] { d }, 4, StringSplitOptions.None);
                            // The next line is read before the header check so that continue does
                            // not loop on the same line.
                            str = sr.ReadLine();
                            // A header row is recognised only before any data row has been
                            // counted, by its second field.
                            if (c == 0 && string_list.Length == 4 && string_list[1] == "RegNumber")
                                continue;
                            if (string_list.Length >= 3)
                            {
                                string name = string_list[0];
                                // A register or value that is not valid hex throws; the catch
                                // shows the error and values set so far stay as they are.
                                int rn = int.Parse(string_list[1], System.Globalization.NumberStyles.HexNumber);
                                if (!string.IsNullOrEmpty(string_list[2]))
                                {
                                    ushort val = ushort.Parse(string_list[2], System.Globalization.NumberStyles.HexNumber);

                                    foreach (ParamInfo p in _params)
                                    {
                                        // Every parameter matching both register and name receives
                                        // the value, so duplicates all get it.
                                        if (p.ReadRegNumber == rn && p.Name == name)
                                        {
                                            p.SetValue(new ushort[] { val }, 0);
                                        }
                                    }
                                }
                                c++;
                            }
                        }
                        UpdateControls();
                    }
                }
            }
            catch (Exception e)
            {
                MessageBox.Show(Device.MainWindow, "Ошибка чтение данных из файла:\r\n" + e.ToString(), "Ошибка", MessageBoxButton.OK);
            }
        }
        /// <summary>
        /// Raises the stop flag before closing so a running worker ends at its next parameter
        /// check.
        /// </summary>
        public void CloseTab()
        {
            _isClose = true;
            Device.CloseSettingsTab();
        }
        /// <summary>
        /// Shows the parameters of the clicked group, or of the whole configuration when the sender
        /// or its Tag is not a ParamGroup.
        /// </summary>
        private void GroupButton_Click(object sender, RoutedEventArgs e)
        {
            List<ParamInfo> pil = (sender as Button)?.Tag as ParamGroup == null ? null : ((sender as Button)?.Tag as ParamGroup).Params;
            if (pil == null)
                pil = Device.Config.Params;

            // Clearing detaches the borders so they can be re-added; a WPF element can have only
            // one parent.
            ValueGrid.Children.Clear();
            ValueGrid.RowDefinitions.Clear();

            int n = 0;
            foreach (ParamInfo p in pil)
            {
                if (p.Type == ParamType.List2)
                {
                    // A List2 row is 28 pixels per combo box, e.g. 84 for GroupCount 3; other rows
                    // are 30 pixels.
                    ValueGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(28 * p.GroupCount, GridUnitType.Pixel) });
                }
                else
                    ValueGrid.RowDefinitions.Add(new RowDefinition() { Height = new GridLength(30, GridUnitType.Pixel) });

                Border borderCaption = p.BorderCaptionControl;
                Border borderValue = p.BorderValueControl;
                // Caption in column 0 and editor in column 1, both on row n, which counts shown
                // parameters.
                Grid.SetColumn(borderCaption, 0);
                Grid.SetRow(borderCaption, n);
                ValueGrid.Children.Add(borderCaption);
                Grid.SetColumn(borderValue, 1);
                Grid.SetRow(borderValue, n);
                ValueGrid.Children.Add(borderValue);
                n++;
            }
        }
        /// <summary>
        /// Hides the error panel that OnTime shows after a failed read or write.
        /// </summary>
        private void bErrorOk_Click(object sender, RoutedEventArgs e)
        {
            gErrorGrid.Visibility = Visibility.Hidden;
        }
    }
}
