/*
 * Enumerates the kinds of value a parameter can hold.
 */
using System.Collections.Generic;

namespace FrequencyConverterMonitor
{
    public enum ParamType
    {
        Numeric,
        List,
        List2,
        BitList,
    }
}
