/*
 * Loads a named group of parameter definitions from an XML element, adding each ParamInfo that
 * loads successfully to both this group's list and the owning device's list.
 */
using System.Collections.Generic;
using System.Xml;

namespace FrequencyConverterMonitor
{
    public class ParamGroup
    {
        public string Name { get; set; }

        DeviceConfig Device { get; set; }

        public bool Load(DeviceConfig device, XmlElement xml)
        {
            Device = device;
            Name = xml.GetAttribute("name");

            // GetElementsByTagName also matches nested descendants, not only direct children.
            foreach (XmlElement element in xml.GetElementsByTagName("param"))
            {
                ParamInfo p = new ParamInfo();
                if (p.Load(this, element)) {
                    Params.Add(p);
                    device.Params.Add(p);
                }
            }

            // Returns true even when no param loads; rejected elements are just skipped.
            return true;
        }


        public List<ParamInfo> Params { get; set; } = new List<ParamInfo>();
    }
}
