/*
 * Models one display value taken from a single Modbus register and shown in a pair of WPF
 * TextBlocks. FromXml builds it from attributes and item children. UpdateValue turns each matching
 * register word into display text: on/off text for one bit, a list item's text, or a scaled number
 * with its unit. UpdateControl later copies that text to txValue. Both lock the instance so the
 * text is not read while it is being rebuilt, and SetErrorValue replaces the text with ??? after a
 * failed exchange.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Threading;
using System.Timers;
using System.Xml;


namespace FrequencyConverterMonitor
{
	public class SlideParam: IParamInfo
	{
		/// <summary>
		/// Минимальные значения
		/// </summary>
		public double? MinValue { get; set; } = 0;
		/// <summary>
		/// Максимальные значения
		/// </summary>
		public double? MaxValue { get; set; }=100;
		/// <summary>
		/// Функция modbus для чтения данных
		/// </summary>
		public uint ModbusFunction=3;
        /// <summary>
        /// Функция modbus для записи в регистр
        /// </summary>
        public uint WriteModbusFunction=6;
		public uint RegNumber;
		public uint? BitNumber;
		/// <summary>
		/// Last raw word received for the matching register; DoubleValue and list lookups read it.
		/// </summary>
		public ushort RegValue;
		public string ParamValue;
		public string TextOff;
		public string TextOn;
		public TextBlock txCaption;
		public TextBlock txValue;
		/// <summary>
		/// Возвращает числовое значение параметра
		/// </summary>
		public double DoubleValue
		{
			get
			{
				if (this.Sign)
				{
					// Sign reinterprets the word as 16-bit signed, so 65526 becomes -10, which is
					// then multiplied by K, or by 1 when K is null.
					return (short)(this.RegValue)*(K ?? 1);
				}
				else
				{
					return this.RegValue *(K??1);
				}
			}
		}
		/// <summary>
		/// Устанавливает значение ошибки для данного параметра
		/// Производится после ошибки передачи данных по Modbus.
		/// Нужен для того, чтобы сбросить данные если связь прервана
		/// </summary>
		/// <param name="modbusFunction"></param>
		/// <param name="address"></param>
		public void SetErrorValue(uint modbusFunction, int address)
		{
			if (modbusFunction == this.ModbusFunction && this.RegNumber == address)
			{
				this.ModbusValue = null;
				this.ParamValue = "???";
			}
		}
		/// <summary>
		/// Устанавливает новое значение
		/// </summary>
		/// <param name="modbusFunction"></param>
		/// <param name="address"></param>
		/// <param name="data"></param>
		public void UpdateValue(uint modbusFunction, int address, ushort data)
		{
			if (modbusFunction == this.ModbusFunction && this.RegNumber == address)
			{
				// Takes the same lock as UpdateControl, so txValue never receives half-built text.
				lock (this)
				{
					this.RegValue = data;
					if (this.BitNumber != null)
					{
						// In bit mode only the chosen bit matters; for example, bit 2 set in
						// 0x0004 shows TextOn, or On when TextOn is empty.
						if ((data & (1 << (int)this.BitNumber)) != 0)
						{
							if (String.IsNullOrEmpty(TextOn))
							{
								this.ParamValue = "On";
							}
							else
							{
							  this.ParamValue = TextOn;
							}
						}
						else
						{
							if (String.IsNullOrEmpty(TextOff))
							{
								this.ParamValue = "Off";
							}
							else
							{
								this.ParamValue = TextOff;
							}
						}
					}
					else if (this.Values != null && this.Values.Count > 0)
					{
						ParamValue val = this.Values.Find(t => t.Value == this.RegValue);
						if (val == null)
						{
							this.ParamValue = this.RegValue.ToString();
						}
						else
						{
							this.ParamValue = val.Text;
						}
					}
					else
					{
						double value = (K ?? 1) * data;
						if (this.Sign)
							value = (K ?? 1) * (short)data;
						try
						{
							// X formats get the scaled value truncated to int. An invalid format
							// falls back to plain text in the catch.
							if (Format.StartsWith("X"))
							{
								this.ParamValue = ((int)value).ToString(this.Format);
							}
							else
							{
								
								this.ParamValue = value.ToString(this.Format);
							}
						}
						catch
						{

							this.ParamValue = value.ToString();
						}
						// A non-empty unit is appended after a space, so 50 with unit Hz gives 50
						// Hz.
						if (!String.IsNullOrEmpty(this.Unit))
						{
							this.ParamValue += " " + Unit;
						}
					}
				}
			}
		}
		#region IParamInfo Members

		public string Name { get;set; }

		public string Caption { get;set; }

		public string Format { get;set; }

		public string Unit { get;set; }

		public double? K { get;set; }

		public bool Sign { get;set; }

		public int? ModbusValue { get;set; }

		public static SlideParam FromXml(XmlElement xml)
		{
			SlideParam res = new SlideParam();
			
			res.Name = xml.GetAttribute("name");
			res.ModbusFunction = XmlHelper.GetInt(xml, "modbusFunction", 3);
			res.WriteModbusFunction = XmlHelper.GetInt(xml, "writeModbusFunction", 6);
			res.RegNumber = XmlHelper.GetInt(xml, "regNumber");
			if (xml.HasAttribute("k"))
			{
				res.K = XmlHelper.GetDouble(xml, "k");
			}
			if (xml.HasAttribute("sign"))
			{
				res.Sign = xml.GetAttribute("sign").StartsWith("t", StringComparison.InvariantCultureIgnoreCase);
			}
			// The caption comes from the caption attribute, and missing string attributes give
			// empty strings.
			res.Caption = xml.GetAttribute("caption");
			res.Unit = xml.GetAttribute("unit");
			res.Format = xml.GetAttribute("format");
			if (xml.HasAttribute("bitNumber"))
			{
				res.BitNumber = XmlHelper.GetInt(xml, "bitNumber");
			}
			if (xml.HasAttribute("textOff"))
			{
				res.TextOff = xml.GetAttribute("textOff");
			}
			if (xml.HasAttribute("textOn"))
			{
				res.TextOn = xml.GetAttribute("textOn");
			}
			if (xml.HasAttribute("minValue"))
			{
				res.MinValue = XmlHelper.GetDouble(xml, "minValue");
			}
			if (xml.HasAttribute("maxValue"))
			{
				res.MaxValue = XmlHelper.GetDouble(xml, "maxValue");
			}
			if (xml.HasChildNodes)
			{

				// Enumerate the child nodes
				foreach (XmlElement e in xml.GetElementsByTagName("item"))
				{
					// Values stays null unless at least one item element exists, which UpdateValue
					// checks before looking items up.
					if (res.Values == null)
					{
						res.Values = new List<ParamValue>();
					}
					ParamValue val = new ParamValue();
					val.Text = e.GetAttribute("text");
					val.Value = XmlHelper.GetInt(e, "value");
					if (e.HasAttribute("k") || e.HasAttribute("K"))
					{
						val.K = XmlHelper.GetDouble(e, "k");
					}
					if (e.HasAttribute("group"))
					{
						val.Group = (int)XmlHelper.GetInt(e, "group", 1);
					}
					res.Values.Add(val);
				}
			}
			return res;

		}
        public List<ParamValue> Values;
		public void UpdateControl(ComminicationState state)
		{
			lock (this)
			{
				if (txValue != null)
				{
					// Any state other than Normal shows ??? regardless of the stored text.
					if (state == ComminicationState.Normal)
					{
						txValue.Text = this.ParamValue;
					}
					else
					{
						txValue.Text = "???";
					}
				}
			}
		}

		#endregion
	}
}
