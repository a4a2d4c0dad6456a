/*
 * Numeric spin box that shows a device parameter in user units. It keeps the typed text, the
 * stored _value and the parameter's raw ModbusValue in step, and paints values outside the range
 * red. LoadFromParamInfo or UpdateParamInfo take the unit, range, format and step from Param.
 * After that, the arrow buttons, the Value setter, typing and losing focus each convert between
 * user units and raw units through K. SetValue, TextChanged and LostFocus share the _inTextChange
 * flag, so text written by code is not parsed back. Only the Value setter raises ChangedValue.
 */
namespace FrequencyConverterMonitor
{
    #region Using directives
    using System;
    using System.Globalization;
    using System.IO.Ports;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;
    #endregion

    public partial class NumericUpDown
    {
        /// <summary>
        /// Parameter the control edits; while it is null, nothing is written back and ToModbusValue
        /// converts without K.
        /// </summary>
        public IParamInfo Param { get; set; }
        /// <summary>
        /// Загружает параметр из устройства
        /// </summary>
        public void LoadFromParamInfo(IParamInfo param)
        {
            Param = param;
            // Passing false leaves the current value and text untouched; only unit, range, format
            // and step are refreshed.
            UpdateParamInfo(false);
        }
        /// <summary>
        /// Загружает параметр из устройства
        /// </summary>
        public void UpdateParamInfo(bool updateValue)
        {
            // The range is appended only when both bounds are known, e.g. unit Hz with bounds 0
            // and 50 shows "Hz [ 0 ... 50 ]".
            Unit = Param.Unit;
            if (Param.MinValue != null && Param.MaxValue != null)
            {
                Unit += string.Format(" [ {0} ... {1} ]", Param.MinValue, Param.MaxValue);
            }
            // A missing bound keeps whatever limit the control already had, 0 and 65535 on a fresh
            // control.
            if (Param.MinValue != null)
            {
                MinValue = Param.MinValue.Value;
            }
            if (Param.MaxValue != null)
            {
                MaxValue = Param.MaxValue.Value;
            }
            // An explicit format wins; otherwise the decimals follow K, compared exactly, and any
            // other K leaves FormatString as it was.
            if (!string.IsNullOrWhiteSpace(Param.Format))
            {
                FormatString = Param.Format;
            }
            else
            {
                if (Param.K == null || Param.K == 1)
                {
                    FormatString = "0";
                }
                else if (Param.K == 0.1)
                {
                    FormatString = "0.0";
                }
                else if (Param.K == 0.01)
                {
                    FormatString = "0.00";
                }
                else if (Param.K == 0.001)
                {
                    FormatString = "0.000";
                }
            }
            // The arrows move by one raw unit, e.g. K 0.1 gives a step of 0.1.
            Step = Param.K ?? 1.0;
            if (updateValue)
            {
                // The raw value times K is rounded to six decimals to drop binary noise, so 503
                // with K 0.1 shows 50.3; SetValue is used so nothing is written back to Param and
                // ChangedValue is not raised.
                var newv = Param.ModbusValue != null ? (double?)Math.Round(Param.ModbusValue.Value * (Param.K ?? 1.0), 6) : null;
                SetValue(newv);
            }
        }


        public NumericUpDown()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Raw text access; setting it raises TextChanged, so the text is parsed into the value
        /// unless _inTextChange is set.
        /// </summary>
        public string TextValue
        {
            get
            {
                return tbValue.Text;
            }
            set
            {
                tbValue.Text = value;
            }
        }
        public string FormatValue(double? v)
        {
            // Null and NaN show as an empty box; a null FormatString formats like the general
            // format in the current culture.
            if (v == null || double.IsNaN(v.Value))return "";
            return v.Value.ToString(FormatString);
        }

        public double? ParseValue(string text, bool check)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return null;
            }
            double value;
            
            // Commas become points before an invariant parse, so "12,5" and "12.5" both give 12.5
            // and text formatted in a comma culture reads back.
            if (double.TryParse(text.Replace(",", "."), NumberStyles.Any, CultureInfo.InvariantCulture, out value))
            {
                // With check the result is clamped, e.g. "70" with MaxValue 50 returns 50; without
                // it out-of-range numbers pass through so SetValue can colour them.
                if (check)
                {
                    if (value < _minValue)
                    {
                        return _minValue;
                    }
                    if (value > _maxValue)
                    {
                        return _maxValue;
                    }
                }
                return value;
            }
            return null;
        }

        /// <summary>
        /// Set while the code rewrites the text, so the TextChanged it raises does not parse the
        /// value a second time.
        /// </summary>
        private bool _inTextChange = false;
        public double? Value
        {
            get
            {
                return _value;
            }
            set
            {
                var prev = _value;
                // SetValue stores the value unclamped and refreshes text and colour before the raw
                // value is pushed to Param.
                SetValue(value);

                if (Param != null)
                {
                    Param.ModbusValue = ToModbusValue(_value);
                }
                // The event fires only on a real change, so assigning the same value, or null over
                // null, stays silent.
                if (prev != value)
                {
                    if (ChangedValue != null)
                    {
                        ChangedValue(this, null);
                    }
                }

            }
        }
        public double? SetValue(double? value)
        {
            _value = value;
            var svalue = FormatValue(_value);
            // Text is rewritten only when it parses to a different number, so "50.30" standing for
            // 50.3 stays as typed.
            var ptext = ParseValue(tbValue.Text, false);
            if (_value != ptext)
            {
                try
                {
                    // The flag keeps tbValue_TextChanged from reparsing with clamping, which would
                    // replace an unclamped value.
                    _inTextChange = true;
                    tbValue.Text = svalue;
                }
                finally
                {
                    _inTextChange = false;
                }
            }
            // Null and NaN compare false here and get the white background.
            if (_value < _minValue || _value > _maxValue)
            {
                tbValue.Background = Brushes.Red;
            }
            else
            {
                tbValue.Background = Brushes.White;
            }
            return _value;
        }
        public event EventHandler ChangedValue;

        public string Unit
        {
            get
            {
                return tbUnit.Text;
            }
            set
            {
                tbUnit.Text = value;
            }
        }
        /// <summary>
        /// These limits drive ParseValue's clamping and SetValue's colouring; changing them does
        /// not recheck the current value.
        /// </summary>
        private double _minValue = 0;
        public double MinValue
        {
            get
            {
                return _minValue;
            }
            set
            {
                _minValue = value;
            }
        }
        private double _maxValue = 65535;
        public double MaxValue
        {
            get
            {
                return _maxValue;
            }
            set
            {
                _maxValue = value;
            }
        }

        private double? _value = 0;

        /// <summary>
        /// Null until set; UpdateParamInfo fills it from Param's Format or K.
        /// </summary>
        public string FormatString { get; set; }

        private double _step = 1.0;
        public double Step
        {
            get
            {
                return _step;
            }
            set
            {
                _step = value;
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return tbValue.IsReadOnly;
            }
            set
            {
                // Read-only also disables both arrows, but code can still change the value through
                // Value or SetValue.
                tbValue.IsReadOnly = value;
                btnUp.IsEnabled = !value;
                btnDown.IsEnabled = !value; 
            }
        }
        public void Increment()
        {
            try
            {
                // An empty or NaN value starts from MinValue; otherwise one Step is added without
                // clamping, so stepping past MaxValue shows red.
                if (_value == null || double.IsNaN(_value.Value))
                {
                    Value = MinValue;
                }
                else
                {
                    Value = _value + Step;
                }
            }
            catch (ArgumentException)
            {
            }
        }
        public void Decrement()
        {
            try
            {
                // Mirrors Increment, starting from MaxValue when empty.
                if (_value == null || double.IsNaN(_value.Value))
                {
                    Value = MaxValue;
                }
                else
                {
                    Value = _value - Step;
                }
            }
            catch (ArgumentException)
            {
            }
        }

       
        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            Increment();
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            Decrement();
        }

        private void SetDecimationBinding(uint decimation)
        {
        }
        private void ucNumericUpDown_Loaded(object sender, RoutedEventArgs e)
        {
        }

        private void tbValue_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (_inTextChange)
            {
                return;
            }
            try
            {
                _inTextChange = true;

                // Typing clamps only the stored value: "70" with MaxValue 50 and K 0.1 stores 50
                // and sends 500 raw while the box still shows 70, and ChangedValue is not raised.
                _value = ParseValue(tbValue.Text, true);
                if (Param != null)
                {
                    Param.ModbusValue = ToModbusValue(_value);
                }
            }
            finally
            {
                _inTextChange = false;
            }
        }
        public int? ToModbusValue(double? v)
        {
            if (v == null)
            {
                return null;
            }
            if (Param != null)
            {
                // Divides by K and rounds half to even, e.g. 50.3 with K 0.1 gives 503; without
                // Param the cast truncates instead.
                return (int)Math.Round(v.Value / (Param.K ?? 1.0));
            }
            return (int)v.Value;
        }
        

        private void tbValue_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_inTextChange)
            {
                return;
            }
            try
            {
                _inTextChange = true;
                // Normalises the text by clamping, formatting and reparsing, so _value holds
                // exactly the shown digits, e.g. "12.345" with format "0.0" becomes "12.3" and
                // 12.3.
                var str = FormatValue(ParseValue(tbValue.Text, true));
                _value = ParseValue(str, true);
                if (Param != null)
                {
                    Param.ModbusValue = ToModbusValue(_value);
                }
                TextValue = str; 
            }
            finally
            {
                _inTextChange = false;
            }
        }
    }
}
