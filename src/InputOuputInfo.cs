/*
 * Describes the Modbus registers of a frequency converter, loaded from XML, and converts raw
 * 16-bit register words into displayable values and back. ErrorInfo takes an error definition and,
 * for each read result, decides by bit, exact value or mask whether that error is active.
 * ParamInfo is built by Load, receives raw words through SetValue, pushes them into its bound WPF
 * controls with UpdateControl and reads user edits back with TextInputValue or UpdateInputValue.
 * UpdateParamInfo applies ParamInfoIf conditions and linked parameters to adjust unit, range and
 * coefficient. ParamValue holds one enumerated item of a list parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Media;

namespace FrequencyConverterMonitor
{
	/// <summary>
	/// Holds a register number, a Modbus function and naming and format strings as plain settable
	/// properties, with no logic of its own.
	/// </summary>
	public class InputOuputInfo
	{
        public int RegNumber
        {
            get;
            set;
        }
        public int ModbusFunction
        {
            get;
            set;
        }
        public string Name
        {
            get;
            set;
        }
        public string Caption
        {
            get;
            set;
        }
        public string Format
        {
            get;
            set;
        }
        public string ParamName
        {
            get;
            set;
        }
	}
    /// <summary>
    /// Класс для хранения информации об ошибках частотника, считанных по modbus 
    /// </summary>
    public class ErrorInfo
    {
        /// <summary>
        /// Регистр для чтения по modbus с информации об ошибках
        /// </summary>
        public uint RegNumber
        {
            get;
            set;
        }
        /// <summary>
        /// Функция modbus для считывания ошибки
        /// </summary>
        public uint ModbusFunction
        {
            get;
            set;
        }
        /// <summary>
        /// Устанавливается в true если есть ошибка
        /// </summary>
        public bool Is
        {
            get;
            set;
        }
        /// <summary>
        /// Текст ошибки
        /// </summary>
        public string Text 
        { 
            get;
            set; 
        }
        /// <summary>
        /// Value and Mask are nullable so that FromXml can leave unused tests unset; which of them
        /// is non-null selects the test in UpdateValue.
        /// </summary>
        public uint? Value { get; set; }
        public uint? Mask { get; set; }
        public uint? BitNumber;
        /// <summary>
        /// Сбрасывает ошибку если связь прервана
        /// </summary>
        /// <param name="modbusFunction"></param>
        /// <param name="address"></param>
        public void SetErrorValue(uint modbusFunction, int address)
        {
            // Only clears the error for the matching function and register; errors bound to other
            // registers are left as they are.
            if (modbusFunction == this.ModbusFunction && this.RegNumber == address)
            {
                this.Is = false;
            }
        }

        /// <summary>
        /// Applies one register word read with the given function from the given address. A call
        /// for any other function or address leaves Is unchanged, so the same word can be passed to
        /// many ErrorInfo objects and only the matching ones react.
        /// </summary>
        internal void UpdateValue(uint modbusFunction, int address, ushort data)
        {
            if (modbusFunction == this.ModbusFunction && this.RegNumber == address)
            {
                // The tests run in a fixed priority: BitNumber, then Value, then Mask. The first
                // one configured decides and the others are ignored, and with none configured the
                // error is cleared.
                if (this.BitNumber!=null)
                {
                    // Example: BitNumber 3 tests 1 << 3 = 0x08, so data 0x0A sets Is and data 0x02
                    // clears it.
                    int value = data & (1 << (int)(this.BitNumber));
                    Is=(value!=0);
                    return;
                }
                if (this.Value != null)
                {
                    Is = (data == this.Value);
                    return;
                }
                if (this.Mask != null)
                {
                    // Every mask bit must be set: Mask 0x0C with data 0x0E gives 0x0C and is
                    // active, while data 0x04 gives 0x04 and is not.
                    Is = ((data & this.Mask) == this.Mask);
                    return;
                }
                Is = false;
            }
        }
        /// <summary>
        /// Создает экземпляр класса из XML
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static ErrorInfo FromXml(System.Xml.XmlElement xml)
        {
            ErrorInfo res = new ErrorInfo();
            // A missing modbusFunction attribute falls back to 3. value, mask and bitNumber stay
            // null unless their attributes are present.
            res.ModbusFunction = XmlHelper.GetInt(xml, "modbusFunction", 3);
            res.RegNumber = XmlHelper.GetInt(xml, "regNumber");
            res.Text = xml.GetAttribute("text");
            if (xml.HasAttribute("value"))
            {
                res.Value = XmlHelper.GetInt(xml, "value");
            }
            if (xml.HasAttribute("mask"))
            {
                res.Mask = XmlHelper.GetInt(xml, "mask");
            }
            if (xml.HasAttribute("bitNumber"))
            {
                res.BitNumber = XmlHelper.GetInt(xml, "bitNumber");
            }
            return res;
        }
    }
    /// <summary>
    /// Класс для зависимой информации о параметре
    /// </summary>
    public class ParamInfoIf
    {
        /// <summary>
        /// The *ParamName fields keep the names read from XML. UpdateParamInfo reads only the
        /// matching ParamInfo references, and copies each one only when it is not null.
        /// </summary>
        public string MaxParamName;
        public string MinParamName;
        public string KParamName;
        public ParamInfo MaxParam;
        public ParamInfo MinParam;
        public ParamInfo KParam;
        /// <summary>
        /// Коэфицент
        /// </summary>
        public double? K;
        /// <summary>
        /// Минимальное значение параметра
        /// </summary>
        public double? MinValue;
        /// <summary>
        /// Максимальное значение параметра
        /// </summary>
        public double? MaxValue;
        /// <summary>
        /// Param holds the param attribute. Value holds the text that is compared against the
        /// tested parameter's ModbusValue.
        /// </summary>
        public string Param;
        public string Unit
        {
            get;
            set;
        }
        /// <summary>
        /// FromXml sets neither IsTrue nor TestParam. When TestParam is null, IsTrue alone decides
        /// whether the condition holds.
        /// </summary>
        public bool IsTrue;
        public ParamInfo TestParam;
        public string Value;
        /// <summary>
        /// Always returns true. Missing param, value, maxParam, minParam or kParam attributes leave
        /// empty strings, while missing numeric attributes and unit stay null and therefore
        /// override nothing.
        /// </summary>
        public bool FromXml(System.Xml.XmlElement xml)
        {
            this.Param = xml.GetAttribute("param");
            this.Value = xml.GetAttribute("value"); 
            if (xml.HasAttribute("minValue"))
            {
                this.MinValue = XmlHelper.GetDouble(xml, "minValue");
            }
            if (xml.HasAttribute("maxValue"))
            {
                this.MaxValue = XmlHelper.GetDouble(xml, "maxValue");
            }
            if (xml.HasAttribute("k"))
            {
                this.K = XmlHelper.GetDouble(xml, "k");
            }
            if (xml.HasAttribute("unit"))
            {
                this.Unit = xml.GetAttribute("unit");
            }
            this.MaxParamName = xml.GetAttribute("maxParam");
            this.MinParamName = xml.GetAttribute("minParam");
            this.KParamName = xml.GetAttribute("kParam");
            return true;
        }
    }
    /// <summary>
    /// Binds one configurable parameter to its read and write registers and to the WPF controls
    /// that show it. Type selects the control set: ComboBoxValueControl for List,
    /// ComboBoxValueControlList for List2, BitControl for BitList, and ValueControlEditor
    /// otherwise.
    /// </summary>
    public class ParamInfo: IParamInfo
    {
        public bool ReadOnly;
        public string MaxParamName;
        public string MinParamName;
        public string KParamName;
        public ParamInfo MaxParam;
        public ParamInfo MinParam;
        public ParamInfo KParam;
        /// <summary>
        /// Set by SetValue and cleared at the end of UpdateControl, so IsChanged tells whether a
        /// newly read value has not yet been pushed to the controls.
        /// </summary>
        private volatile bool _changed;
        public Border BorderCaptionControl;
        public Border BorderValueControl;
        public NumericUpDown ValueControlEditor;
        public ComboBox ComboBoxValueControl;
        /// <summary>
        /// One combo box per decimal digit group for List2. UpdateControl indexes it up to
        /// GroupCount, so it must hold at least that many boxes.
        /// </summary>
        public List<ComboBox> ComboBoxValueControlList=new List<ComboBox>();
        public BitComboBox BitControl;
        public ParamType Type { get; set; }
        /// <summary>
        /// Получает значение параметра но un Modbus шины
        /// </summary>
        public int? ModbusValue { get; set; }
        public ushort? ModbusValueU4 
        { 
            get 
            {
                if (this.ModbusValue != null)
                {
                    // Returns the low 16 bits of ModbusValue as an unsigned word; for example, a
                    // signed value of -2 gives 0xFFFE (65534). Returns null when no value is
                    // present.
                    return (ushort)((this.ModbusValue.Value)&0xFFFF);
                }
                return null;
            }
          
        }
        
        #region IParamInfo Members

        public string Name { get; set; }

        public string Caption { get; set; }

        public override string ToString()
        {
            return this.Name + " <- " + this.ModbusValue;
        }
        #endregion
        public uint? NoWriteValue { get; set; }
        /// <summary>
        /// Устанавливает новое значение параметра
        /// </summary>
        /// <param name="data"></param>
        /// <param name="index"></param>
        public void SetValue(ushort[] data, int index)
        {
            // Takes the word at data[index]. Only single-register parameters are handled; for any
            // RegCount other than 1 nothing changes, not even IsChanged. A null array marks the
            // value as unknown.
            if (this.RegCount == 1)
            {
                // Set before the null check, so a lost value also counts as a change to display.
                _changed = true;
                if (data == null)
                {
                    this.ModbusValue = null;
                    return;
                }

                this.ModbusValue = data[index];
                if (this.Sign)
                {
                    // With Sign the word is reinterpreted as a 16-bit two's complement number:
                    // 65535 becomes -1 and 32768 becomes -32768.
                    this.ModbusValue = ((short)(this.ModbusValue.Value&0xFFFF));
                }
                if (Type == ParamType.List)
                {
                    // List parameters display the text of the matching item, or the bare number
                    // when no item has that value.
                    ParamValue val = this.Values.Find(v => v.Value == this.ModbusValue.Value);
                    if (val == null)
                    {
                        this.StringValue = this.ModbusValue.ToString();
                    }
                    else
                    {
                        this.StringValue = val.Text;
                    }
                }
                else
                {
                    double val = this.ModbusValue.Value;
                    if (this.K!=null)
                    {
                        // A coefficient of 0 is skipped, so the raw value is kept instead of
                        // becoming zero.
                        if (K.Value != 0)
                        {
                            val *= K.Value;
                        }
                    }
                    
                    try
                    {
                        if (Format != null)
                        {
                            // Hexadecimal formats are applied to the unscaled integer, because X
                            // is an integer-only format. Any other format goes to the scaled
                            // double; for example, raw 1500 with K 0.01 and Format F2 gives 15.00
                            // in the current culture.
                            if (Format.StartsWith("X"))
                            {
                                this.StringValue = this.ModbusValue.Value.ToString(Format);
                            }
                            else
                            {
                                this.StringValue = val.ToString(this.Format);
                            }
                        }
                        else
                        {
                            this.StringValue = val.ToString();
                        }
                        
                    }
                    catch
                    {

                        // An invalid format string throws FormatException, and the code falls back
                        // to the default double text.
                        this.StringValue = val.ToString();
                    }
                }
            }
        }
        /// <summary>
        /// Форматирует строки согласно формата.
        /// </summary>
        /// <param name="f"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public string FormatValue(string f, double v)
        {
            // Unlike SetValue, this formats with the invariant culture, so the decimal separator
            // is always a dot. An empty, blank or invalid format yields v.ToString() in the
            // current culture.
            if (string.IsNullOrWhiteSpace(f))
                return v.ToString();
            try
            {
                return v.ToString(f, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch 
            {
                return v.ToString();
            }
        }
        /// <summary>
        /// Обновляет элемент интерфейса в соответствии с новым значением.
        /// </summary>
		public void UpdateControl()
		{
            try
            {
                // While this flag is set, TextInputValue and UpdateInputValue return at once, so
                // values written into controls here are not read back into ModbusValue.
                _isUpdateControl = true;
                
                if (this.Type == ParamType.List)
                {
                    // Assigning SelectedItem relies on ParamValue.Equals, which compares only
                    // Value. A value with no item is shown as the text produced by SetValue.
                    ParamValue val = this.Values.Find(t => t.Value == this.ModbusValue);
                    if (val != null)
                    {
                        this.ComboBoxValueControl.SelectedItem = val;
                    }
                    else
                    {
                        this.ComboBoxValueControl.Text = this.StringValue;
                    }
                    if (this.ReadOnly)
                    {
                        this.ComboBoxValueControl.IsReadOnly = true;
                        this.ComboBoxValueControl.IsEnabled = false;
                    }
                }
                else if (this.Type == ParamType.List2)
                {
                    if (this.ModbusValue != null)
                    {

                        // Each box shows one decimal digit, and box i uses multiplier 10^i. For
                        // example, 352 with GroupCount 3 yields digit 2 for group 1, 5 for group
                        // 10 and 3 for group 100. Items are matched by both digit and Group.
                        for (int i = 0; i < this.GroupCount; i++)
                        {
                            int g = (int)Math.Pow(10, i);
                            ComboBox valueControl = this.ComboBoxValueControlList[i];
                            int gvalue = this.ModbusValue.Value / g%10;
                            ParamValue val = this.Values.Find(t => t.Value == gvalue && t.Group==g);
                            if (val != null)
                            {
                                valueControl.SelectedItem = val;
                            }
                            else
                            {
                                valueControl.Text = gvalue.ToString();
                            }
                        }
                    }
                    else
                    {
                        // An unknown value clears the selection in every box.
                        foreach (ComboBox comboBox in this.ComboBoxValueControlList)
                        {
                            comboBox.SelectedItem = null;
                        }
                    }
                    if (this.ReadOnly)
                    {
                        foreach (ComboBox comboBox in this.ComboBoxValueControlList)
                        {
                            comboBox.IsReadOnly = true;
                            comboBox.IsEnabled = false;
                        }
                    }
                }
                else if (this.Type == ParamType.BitList)
                {
                    // A null value is shown as all bits clear.
                    this.BitControl.Value = this.ModbusValue??0;
                    if (this.ReadOnly)
                    {
                        BitControl.IsEnabled = false;
                    }
                }
                else
                {
                    // Other types hand the refresh over to the numeric editor.
                    this.ValueControlEditor.UpdateParamInfo(true);
                    if (this.ReadOnly)
                    {
                        this.ValueControlEditor.IsReadOnly = true;
                    }
                }
            }
            finally
            {
                // Clearing _changed marks the read value as shown. This runs even when a control
                // update throws.
                _changed = false;
                _isUpdateControl = false;
            }
		}
        /// <summary>
        /// Коэфицент пересчета для полученного значения
        /// </summary>
		public double? K
		{
			get;
			set;
		}
        /// <summary>
        /// Нижняя граница допустимого диапазона
        /// </summary>
        public double? MinValue {get;set;}
        /// <summary>
        /// Верхняя граница допустимого диапазона
        /// </summary>
        public double? MaxValue { get; set; }
        public double? MinValueBase { get; set; }
        public double? MaxValueBase { get; set; }
        /// <summary>
        /// Единица измерения
        /// </summary>
		public string Unit
		{
			get;
			set;
		}
        /// <summary>
        /// Знаковые данные
        /// </summary>
		public bool Sign
		{
			get;
			set;
		}
        /// <summary>
        /// Формат отображения
        /// </summary>
		public string Format
		{
			get;
			set;
		}
        /// <summary>
        /// Строковое представление параметра
        /// </summary>
		public string StringValue
		{
			get;
			set;
		}
        /// <summary>
        /// Reads default to function 3 and writes to 6. Both register numbers stay -1 when Load
        /// cannot determine them.
        /// </summary>
        public int ModbusReadFunction = 3;
        public int ModbusWriteFunction = 6;
        public int ReadRegNumber = -1;
        public int WriteRegNumber = -1;
        public int RegCount = 1;
        public ParamGroup Group { get; set; }
        /// <summary>
        /// GroupCount is the number of decimal digits a List2 value is split into.
        /// </summary>
        public int GroupCount { get; set; } = 1;
        /// <summary>
        /// Items for the List, List2 and BitList types, filled by Load.
        /// </summary>
        public List<ParamValue> Values { get; set; }=new List<ParamValue>();
        public List<ParamInfoIf> IfInfo=new List<ParamInfoIf>();
        /// <summary>
        /// Устанавливает true если параметр изменился.
        /// </summary>
        public bool IsChangeInfo
        {
            get
            {
                return _changeInfo;
            }
        }
        /// <summary>
        /// Set once a matching condition or a linked parameter has adjusted this parameter's
        /// description; nothing in this class clears it.
        /// </summary>
        bool _changeInfo;
        /// <summary>
        /// Depth of the UpdateParamInfo calls currently active on this instance.
        /// </summary>
        int _inUpdateParamInfoCounter = 0;
        /// <summary>
        /// Возвращает true если данные параметра изменялись.
        /// </summary>
        public bool IsChanged
        {
            get
            {
                return _changed;
            }
        }
        /// <summary>
        /// Обновляет информацию о параметре с учетом  зависимой информации
        /// </summary>
		public void UpdateParamInfo()
		{
            // Allows at most two nested calls per instance: the first call raises the counter to
            // 1, a nested one raises it to 2, and a third returns immediately. This stops endless
            // recursion when parameters refer to each other through TestParam, MinParam, MaxParam
            // or KParam.
            if (this._inUpdateParamInfoCounter > 1) return;
            try
            {
                this._inUpdateParamInfoCounter++;
                // Conditions are applied in list order, so a later matching condition overrides
                // values set by an earlier one.
                foreach (ParamInfoIf ifinfo in this.IfInfo)
                {
                    bool isFind = false;
                    if (ifinfo.TestParam != null)
                    {
                        ifinfo.TestParam.UpdateParamInfo();

                        // Compares text. A null ModbusValue gives an empty string, which equals a
                        // Value read from a missing value attribute.
                        if (ifinfo.TestParam.ModbusValue.ToString() == ifinfo.Value)
                        {
                            this._changeInfo = true;
                            isFind = true;
                        }
                    }
                    else if(ifinfo.IsTrue)
                    {
                        // Without a tested parameter, IsTrue decides. Such a match still changes
                        // values but does not set _changeInfo.
                        isFind = true;
                    }
                    if (isFind)
                    {
                        // Only non-null fields override, so a condition can change just the unit
                        // and keep the current range.
                        if (ifinfo.Unit != null)
                        {
                            this.Unit = ifinfo.Unit;
                        }
                        if (ifinfo.MinValue != null)
                        {
                            this.MinValue = ifinfo.MinValue;
                        }
                        if (ifinfo.MaxValue != null)
                        {
                            this.MaxValue = ifinfo.MaxValue;
                        }
                        if (ifinfo.K != null)
                        {
                            this.K = ifinfo.K;
                        }
                        if (ifinfo.MinParam != null)
                        {
                            this.MinParam = ifinfo.MinParam;
                        }
                        if (ifinfo.MaxParam != null)
                        {
                            this.MaxParam = ifinfo.MaxParam;
                        }
                        if (ifinfo.KParam != null)
                        {
                            this.KParam = ifinfo.KParam;
                        }
                    }
                }
                // Linked parameters are applied after the conditions and take precedence over
                // them: each one is refreshed first, and then its DoubleValue becomes the bound.
                if (this.MinParam != null)
                {
                    this.MinParam.UpdateParamInfo();
                    this.MinValue = this.MinParam.DoubleValue;
                    this._changeInfo = true;
                }
                if (this.MaxParam != null)
                {
                    this.MaxParam.UpdateParamInfo();
                    this.MaxValue = this.MaxParam.DoubleValue;
                    this._changeInfo = true;
                }
                if (this.KParam != null)
                {
                    this.KParam.UpdateParamInfo();
                    // K comes from DoubleValueK of the linked parameter. The base bounds are
                    // rescaled by it after MinParam and MaxParam were applied, so they win when
                    // present; for example, MinValueBase 10 with K 2.5 gives MinValue 25.
                    this.K = this.KParam.DoubleValueK;
                    if (this.MinValueBase != null)
                    {
                        this.MinValue = this.MinValueBase.Value * this.K;
                    }
                    if (this.MaxValueBase != null)
                    {
                        this.MaxValue = this.MaxValueBase.Value * this.K;
                    }
                    this._changeInfo = true;
                }
            }
            finally
            {
                // Runs even after an exception, so the depth count stays balanced.
                _inUpdateParamInfoCounter--;
            }
		}
        /// <summary>
        /// Возвращает числовое значение параметра с учтом коэфицента
        /// </summary>
        public double DoubleValue
        {
            get
            {
                // An unknown value reads as 0.
                if (this.ModbusValue == null) return 0;
               
                // For List parameters, a matching item's K is returned in place of the number.
                // Otherwise the item Value, which equals the raw number, or the raw number itself
                // is returned. The parameter's own K is not applied here.
                if (this.Type == ParamType.List)
                {
                    ParamValue val = this.Values.Find(p => p.Value == this.ModbusValue);
                    if (val!=null)
                    {
                        if (val.K != null)
                        {
                            return val.K.Value;
                        }
                    }
                    return val != null ? val.Value : this.ModbusValue.Value;
                }
                // Example: raw 500 with K 0.1 gives 50.
                if (this.K != null)
                {
                    return this.ModbusValue.Value * this.K.Value;
                }
                return this.ModbusValue.Value;
                
            }
        }
        /// <summary>
        /// Возвращает коэфицент  прию пересчета.
        /// </summary>
        public double DoubleValueK
        {
            get
            {
                // Serves as the coefficient for dependent parameters. It is 1 when the value is
                // unknown, and for List parameters a matching item's K or 1. Otherwise it is the
                // raw value times K, or the raw value alone.
                if (this.ModbusValue == null) return 1;

                if (this.Type == ParamType.List)
                {
                    ParamValue val = this.Values.Find(p => p.Value == this.ModbusValue);
                    if (val != null)
                    {
                        if (val.K != null)
                        {
                            return val.K.Value;
                        }
                    }
                    return 1;
                }
                if (this.K != null)
                {
                    return this.ModbusValue.Value * this.K.Value;
                }
                return this.ModbusValue.Value;

            }
        }
        /// <summary>
        /// Загружает описание класса из  XMl
        /// </summary>
        /// <param name="group"></param>
        /// <param name="xml"></param>
        /// <returns></returns>
		public bool Load(ParamGroup group, System.Xml.XmlElement xml)
		{
            // A null group keeps the current Group.
            if (group!=null)
            {
                this.Group = group;
            }
			this.Name = xml.GetAttribute("name");
            this.Caption = xml.GetAttribute("text");
            
			if (xml.HasAttribute("minValue"))
			{
				this.MinValue = XmlHelper.GetDouble(xml, "minValue");
			}
			if (xml.HasAttribute("maxValue"))
			{
				this.MaxValue = XmlHelper.GetDouble(xml, "maxValue");
			}
            if (xml.HasAttribute("minValueBase"))
            {
                this.MinValueBase = XmlHelper.GetDouble(xml, "minValueBase");
            }
            if (xml.HasAttribute("maxValueBase"))
            {
                this.MaxValueBase = XmlHelper.GetDouble(xml, "maxValueBase");
            }
			if (xml.HasAttribute("k"))
			{
				this.K = XmlHelper.GetDouble(xml, "k");
			}
			// Unit and Format become empty strings rather than null when their attributes are
			// missing, so SetValue then formats with an empty format string, which means the
			// general format.
			this.Unit = xml.GetAttribute("unit");
            this.Format= xml.GetAttribute("format");
            if (xml.HasAttribute("modbusFunction"))
            {
                // modbusReadFunction is read after modbusFunction, so it wins when both attributes
                // are present.
                this.ModbusReadFunction = (int)XmlHelper.GetInt(xml, "modbusFunction", 3);
            }   
			if (xml.HasAttribute("modbusReadFunction"))
			{
                this.ModbusReadFunction = (int)XmlHelper.GetInt(xml, "modbusReadFunction", 3);
			}
            if (xml.HasAttribute("modbusWriteFunction"))
            {
                this.ModbusWriteFunction = (int)XmlHelper.GetInt(xml, "modbusWriteFunction", 6);
            }
            if (xml.HasAttribute("readOnly"))
			{
				// Any value starting with t or T, such as true, counts as true; anything else
				// counts as false.
				this.ReadOnly = xml.GetAttribute("readOnly").StartsWith("t", StringComparison.InvariantCultureIgnoreCase);
			}
            if (xml.HasAttribute("sign"))
			{
				this.Sign = xml.GetAttribute("sign").StartsWith("t", StringComparison.InvariantCultureIgnoreCase);
			}
            if (xml.HasAttribute("noWriteValue"))
            {
                this.NoWriteValue=XmlHelper.GetInt(xml,"noWriteValue");
            }
            if (xml.HasAttribute("groupCount"))
            {
                this.GroupCount=(int)XmlHelper.GetInt(xml, "groupCount");
            }
            {
                this.MaxParamName = xml.GetAttribute("maxParam");
                this.MinParamName = xml.GetAttribute("minParam");
                this.KParamName = xml.GetAttribute("kParam");
                // An explicit regNumber wins. Otherwise the register is derived from a name of the
                // form prefix-index.
                if (xml.HasAttribute("regNumber"))
                {
                    this.ReadRegNumber = (int)XmlHelper.GetInt(xml, "regNumber",0);
                }
                else 
                {
                    // Splits at the first dash only. A hexadecimal prefix becomes the high byte,
                    // so name 1A-05 gives (0x1A << 8) + 5 = 0x1A05. Prefix U0 maps to 0x7000 +
                    // index, so U0-3 gives 0x7003. Any other name leaves ReadRegNumber at -1.
                    string[] parts = this.Name.Split(new[] { '-' }, 2);
                    if (parts.Length == 2)
                    {
                        int regIndex;
						if (int.TryParse(parts[1].Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out regIndex))
                        {
                            int id;
                            if (int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out id))
                            {
                                this.ReadRegNumber = (id<<8)+regIndex;
                            }
                            else if (parts[0]=="U0")
                            {
                                this.ReadRegNumber = 0x7000+regIndex;
                            }
                        }
                    }
                }
                if (xml.HasAttribute("writeRegNumber"))
                {
                    this.WriteRegNumber = (int)XmlHelper.GetInt(xml, "writeRegNumber", 0);
                }
                else 
                {
                    // Writes go to the read register unless writeRegNumber is given.
                    this.WriteRegNumber = this.ReadRegNumber;
                }
            }
            // Other valueType values leave Type at its default and load no items.
            if (xml.GetAttribute("valueType") == "list" ||
                xml.GetAttribute("valueType") == "list2" || 
                xml.GetAttribute("valueType")== "bitlist")
			{
                if (xml.GetAttribute("valueType")=="list")
                {
                    this.Type = ParamType.List;
                }
                if (xml.GetAttribute("valueType") == "list2")
                {
                    this.Type = ParamType.List2;
                }
                if (xml.GetAttribute("valueType") == "bitlist")
                {
                    this.Type = ParamType.BitList;
                }
                // GetElementsByTagName searches all descendants, not only direct children.
                foreach (System.Xml.XmlElement e in xml.GetElementsByTagName("item"))
				{
					ParamValue val = new ParamValue();
					val.Value = XmlHelper.GetInt(e, "value");
					val.Text = e.GetAttribute("text");
					if (e.HasAttribute("k") || e.HasAttribute("K"))
					{
						val.K = XmlHelper.GetDouble(e, "k");
					}
                    // Without a group attribute an item keeps Group 1.
                    if (e.HasAttribute("group"))
                    {
                        val.Group = (int)XmlHelper.GetInt(e, "group", 1);
                    }
					this.Values.Add(val);
				}
			}
            // Conditions are read for every type, in document order, which is the order
            // UpdateParamInfo applies them.
            foreach (System.Xml.XmlElement e in xml.GetElementsByTagName("if"))
            {
                ParamInfoIf ifi = new ParamInfoIf();
                if (ifi.FromXml(e))
                {
                    this.IfInfo.Add(ifi);
                }
            }
			return true;
		}
        /// <summary>
        /// Получает целочисленное значение которое есть в выпадающем списке
        /// </summary>
        /// <param name="control"></param>
        /// <returns></returns>
        public int? GetValue(ComboBox control, bool move)
        {
            // With move set, a selected item's Value is multiplied by its Group, which turns a
            // List2 digit back into its place value: digit 5 in group 10 gives 50. Without a
            // selected ParamValue, boxed int, short or ushort items are returned as they are, and
            // then the typed text is parsed in the current culture. Returns null when nothing
            // matches.
            ParamValue val;
            if ((val = control.SelectedItem as ParamValue) != null)
            {
                if (move)
                {
                    return (int)(val.Value * val.Group);
                }
                return (int)val.Value;
            }
            int cbValue;
            if (control.SelectedItem is int) return (int)control.SelectedItem;
            if (control.SelectedItem is short) return (short)control.SelectedItem;
            if (control.SelectedItem is ushort) return (ushort)control.SelectedItem;
			if (int.TryParse(control.Text, out cbValue))
			{
				return cbValue;
			}
            return null;
        }
        bool _isUpdateControl = false;
        /// <summary>
        /// Получает значения из пользовательского интерфейса в ModbusValue
        /// </summary>
        public void TextInputValue()
        {
            // Ignored while UpdateControl is writing to the controls. Only combo box and bit
            // controls are read here; when a numeric editor is bound, nothing happens.
            if (_isUpdateControl) return;
			if (this.ValueControlEditor == null)
			{
				if (this.ComboBoxValueControlList != null && this.ComboBoxValueControlList.Count > 0)
				{
					// Digit groups are summed, so boxes giving 2, 50 and 300 yield 352. Boxes with
					// no value are skipped, and if all are empty the result is 0.
					int? newValue = 0;
					foreach (ComboBox valueControl in this.ComboBoxValueControlList)
					{
						int? gValue=GetValue(valueControl,true);
						if (gValue != null)
						{
							if (newValue == null) newValue = 0;
							newValue = newValue + gValue;
						}
					}
					this.ModbusValue = newValue;
				}
				else if (this.BitControl != null)
				{
					this.ModbusValue = BitControl.Value;
				}
				else if (this.ComboBoxValueControl != null)
				{
					this.ModbusValue = this.GetValue(this.ComboBoxValueControl, false);
					// A red background marks text that is not one of the list items, even when
					// that text parsed as a number.
					if (this.ComboBoxValueControl.SelectedItem == null)
					{
						this.ComboBoxValueControl.Background = Brushes.Red;
					}
					else
					{
						this.ComboBoxValueControl.Background = Brushes.White;
					}
				}
			}
        }
        public void UpdateInputValue()
        {
            // Works like TextInputValue except for the single combo box: the background is not
            // changed, and typed text is parsed with any number style in the invariant culture,
            // becoming null when it does not parse.
            if (_isUpdateControl) return;
			if (this.ValueControlEditor == null)
			{
				if (this.ComboBoxValueControlList != null && this.ComboBoxValueControlList.Count > 0)
				{
					int? newValue = 0;
					foreach (ComboBox valueControl in this.ComboBoxValueControlList)
					{
						int? gValue = GetValue(valueControl, true);
						if (gValue != null)
						{
							if (newValue == null) newValue = 0;
							newValue = newValue + gValue;
						}
					}
					this.ModbusValue = newValue;
				}
				else if (this.BitControl != null)
				{
					this.ModbusValue = BitControl.Value;
				}
				else if (this.ComboBoxValueControl != null)
				{
					ParamValue val;
					if ((val = ComboBoxValueControl.SelectedItem as ParamValue) != null)
					{
						// The item value is cut to 16 bits first; in the default unchecked
						// context, 70000 becomes 4464.
						this.ModbusValue = (int)(UInt16)val.Value;
					}
					else
					{
						int value;
						if (int.TryParse(this.ComboBoxValueControl.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out value))
						{
							this.ModbusValue = value;
						}
						else
						{
							this.ModbusValue = null;
						}
					}
				}
			}
        }

    }

	/// <summary>
	/// One selectable item of a list parameter. Group is the place-value multiplier for List2, such
	/// as 1, 10 or 100.
	/// </summary>
	public class ParamValue
	{
		public uint Value
		{
			get;
			set;
		}
		public string Text
		{
			get;
			set;
		}
		public double? K
		{
			get;
			set;
		}
		public override string ToString()
		{
			// Shown as value:text, for example 3:Stop.
			return String.Format("{0}:{1}", Value, Text);
		}
		public override bool Equals(object obj)
		{
			// Equality and hash use only Value, so items with the same Value but a different Text,
			// K or Group compare equal, for example when SelectedItem is assigned.
			ParamValue p;
			if ((p= obj as ParamValue) != null)
			{
				return p.Value == Value;
			}
			return false;
		}
		public override int GetHashCode()
		{
			return (int)Value;
		}
        /// <summary>
        /// Группа значений
        /// </summary>
        public int Group
        {
            get;
            set;
        } = 1;

	}

}
