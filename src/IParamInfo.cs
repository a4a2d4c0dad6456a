/*
 * Declares the settable description of one monitored parameter: scaling factor, optional limits,
 * unit, sign flag, display format and optional Modbus value.
 */
using System.Windows.Controls;

namespace FrequencyConverterMonitor
{
    public interface IParamInfo
    {
        string Name { get; set; }
        string Caption { get; set; }
        double? K { get; set; }
        double? MinValue { get; set; }
        double? MaxValue { get; set; }
        string Unit { get; set; }
        bool Sign { get; set; }
        string Format { get; set; }
        int? ModbusValue { get; set; }
    }
}
