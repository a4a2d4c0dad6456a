/*
 * Reads device templates from XML. Load(string) parses a file and keeps its bare file name.
 * Load(XmlElement) then fills the lists from the slide section and the groups from the settings
 * section, and last resolves parameter cross-references by name. GetTempldates builds one config
 * for each *.xml file in the templates folder beside the executable. Equals and GetHashCode
 * identify a config by file name, or by Name when no file is known, so a template loaded again
 * matches the one already in use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace FrequencyConverterMonitor
{
    /// <summary>
    /// Holds one template. Load only appends to the lists and never resets them, so Load is meant
    /// to run once per instance; a second run would repeat entries and make ParamNames.Add throw on
    /// the repeated names.
    /// </summary>
    public class DeviceConfig
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public string FileName { get; set; }
        public List<ParamGroup> Groups = new List<ParamGroup>();
        public List<ParamInfo> Params { get; set; } = new List<ParamInfo>();
        /// <summary>
        /// Index from parameter name to ParamInfo, built at the end of Load(XmlElement) from
        /// Params. Names must be unique, because Dictionary.Add throws on a duplicate key.
        /// </summary>
        public Dictionary<string, ParamInfo> ParamNames = new Dictionary<string, ParamInfo>();
        public List<DeviceCommand> Commands = new List<DeviceCommand>();
        public List<RequestInfo> Reqeusts = new List<RequestInfo>();
        public List<SlideParam> MainParams = new List<SlideParam>();
        public List<SlideParam> SlideParams = new List<SlideParam>();
        public List<SlideParam> Inputs = new List<SlideParam>();
        public List<SlideParam> Outputs = new List<SlideParam>();
        public List<ErrorInfo> Errors = new List<ErrorInfo>();

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// A file that fails to parse or resolve is skipped silently, so a broken template simply
        /// drops out of the list. A missing folder gives an empty array. Each call rereads every
        /// file, in the order Directory.GetFiles returns them.
        /// </summary>
        public static DeviceConfig[] GetTempldates()
        {
            var list = new List<DeviceConfig>();
            var templDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "templates");
            if (Directory.Exists(templDir))
            {
                foreach (var f in Directory.GetFiles(templDir, "*.xml"))
                {
                    try
                    {
                        var dc = new DeviceConfig();
                        dc.Load(f);
                        list.Add(dc);
                    }
                    catch
                    {
                    }
                }
            }
            return list.ToArray();
        }
        public bool Load(string fileName)
        {
            var doc = new XmlDocument();
            doc.Load(fileName);
            // Only the name without its directory is kept; Equals, GetHashCode and the project
            // file all match on this value.
            this.FileName = Path.GetFileName(fileName);
            return Load(doc.DocumentElement);
        }

        /// <summary>
        /// Templates without a file name compare by Name; otherwise they compare by FileName alone.
        /// GetHashCode hashes the same text with the same case rule, so equal configs hash equally.
        /// </summary>
        public override bool Equals(object obj)
        {
            var dc = obj as DeviceConfig;
            if (dc == null)
            {
                return false;
            }
            // When both sides lack a file name, Name decides, ignoring case. When only one side
            // has a file name, the FileName comparison fails. Failing both tests leaves reference
            // equality from base.Equals. For example, "A.xml" and "a.XML" are equal.
            if (string.IsNullOrEmpty(dc.FileName) && string.IsNullOrEmpty(this.FileName))
            {
                if (string.Equals(dc.Name, this.Name, StringComparison.InvariantCultureIgnoreCase))
                {
                    return true;
                }
            }
            else if (string.Equals(dc.FileName, this.FileName, StringComparison.InvariantCultureIgnoreCase))
            {
                return true;
            }
            return base.Equals(obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same key Equals uses, ignoring case. "Drive.xml" and "DRIVE.XML" hash
            // alike; with no FileName the Name is hashed, and a null Name becomes "" so the call
            // doesn't throw.
            return StringComparer.InvariantCultureIgnoreCase.GetHashCode(string.IsNullOrEmpty(FileName) ? Name ?? "" : FileName);
        }

        public bool Load(XmlElement xml)
        {
            this.Name = xml.GetAttribute("name");
            this.Type = xml.GetAttribute("type");
            {
                // Only direct children of <slide> go through the switch. Inside a list section,
                // GetElementsByTagName finds the named elements at any depth below it.
                var slideEl = xml["slide"];
                if (slideEl != null)
                {
                    foreach (var item in slideEl.ChildNodes)
                    {
                        var el = item as XmlElement;
                        if (el != null)
                        {
                            switch (el.Name)
                            {
                                case "requests":
                                    foreach (XmlElement pel in el.GetElementsByTagName("request"))
                                    {
                                        var ri = new RequestInfo();
                                        // When an attribute is absent, a request defaults to
                                        // function 0x03 and one register; regNumber uses
                                        // XmlHelper's own default.
                                        ri.ModbusFunction = XmlHelper.GetInt(pel, "modbusFunction", 0x03);
                                        ri.RegNumber = XmlHelper.GetInt(pel, "regNumber");
                                        ri.RegCount = XmlHelper.GetInt(pel, "regCount", 1);
                                        Reqeusts.Add(ri);
                                    }
                                    break;
                                case "commands":
                                    foreach (XmlElement pel in el.GetElementsByTagName("command"))
                                    {
                                        var ci = new DeviceCommand();
                                        ci.Name = pel.GetAttribute("name");
                                        CommandType ct;
                                        // Type is set only when the name parses as a CommandType
                                        // member; otherwise it keeps the enum's default value.
                                        if (Enum.TryParse(ci.Name, out ct))
                                        {
                                            ci.Type = ct;
                                        }
                                        // Commands default to function 0x06 when modbusFunction is
                                        // missing.
                                        ci.ModbusFunction = XmlHelper.GetInt(pel, "modbusFunction", 0x06);
                                        ci.RegNumber = XmlHelper.GetInt(pel, "regNumber");
                                        ci.Value = XmlHelper.GetInt(pel, "value");
                                        Commands.Add(ci);
                                    }
                                    break;
                                // Each mainParam or param element adds one entry, and repeated
                                // elements are kept in document order.
                                case "mainParam":
                                    MainParams.Add(SlideParam.FromXml(el));
                                    break;
                                case "param":
                                    SlideParams.Add(SlideParam.FromXml(el));
                                    break;
                                case "inputs":
                                    foreach (XmlElement pel in el.GetElementsByTagName("item"))
                                    {
                                        Inputs.Add(SlideParam.FromXml(pel));
                                    }
                                    break;
                                case "outputs":
                                    foreach (XmlElement pel in el.GetElementsByTagName("item"))
                                    {
                                        Outputs.Add(SlideParam.FromXml(pel));
                                    }
                                    break;
                                case "errors":
                                    foreach (XmlElement pel in el.GetElementsByTagName("item"))
                                    {
                                        Errors.Add(ErrorInfo.FromXml(pel));
                                    }
                                    break;
                                default:
                                    break;
                            }
                        }
                    }
                }
            }
            {
                var settingEl = xml["settings"];
                if (settingEl != null)
                {
                    foreach (XmlElement pel in settingEl.GetElementsByTagName("group"))
                    {
                        var gr = new ParamGroup();
                        // A group is kept only if its Load returns true; it receives this config
                        // as well as its own element.
                        if (gr.Load(this, pel))
                        {
                            Groups.Add(gr);
                        }
                    }
                }
            }

            // The name index is built only after every group has loaded. References are resolved
            // in a second pass, so a parameter may name one that appears later in the file. A name
            // missing from the index throws KeyNotFoundException, which GetTempldates turns into a
            // skipped template.
            foreach (var pi in this.Params)
            {
                ParamNames.Add(pi.Name, pi);
            }
            foreach (var pi in this.Params)
            {
                {
                    if (!string.IsNullOrEmpty(pi.MinParamName))
                    {
                        pi.MinParam = ParamNames[pi.MinParamName];
                    }
                }
                {
                    if (!string.IsNullOrEmpty(pi.MaxParamName))
                    {
                        pi.MaxParam = ParamNames[pi.MaxParamName];
                    }
                }
                {
                    if (!string.IsNullOrEmpty(pi.KParamName))
                    {
                        pi.KParam = ParamNames[pi.KParamName];
                    }
                }
                foreach (var pii in pi.IfInfo)
                {
                    if (!string.IsNullOrEmpty(pii.Param))
                    {
                        // The reserved name "type" is not looked up. The condition is settled here
                        // by comparing Value with this config's type attribute, ignoring case:
                        // Value "VFD" against type "vfd" gives IsTrue true.
                        if (pii.Param != "type")
                        {
                            pii.TestParam = ParamNames[pii.Param];
                        }
                        else
                        {
                            pii.IsTrue = string.Equals(pii.Value, this.Type, StringComparison.InvariantCultureIgnoreCase);
                        }
                    }
                    if (!string.IsNullOrEmpty(pii.MinParamName))
                    {
                        pii.MinParam = ParamNames[pii.MinParamName];
                    }
                    if (!string.IsNullOrEmpty(pii.MaxParamName))
                    {
                        pii.MaxParam = ParamNames[pii.MaxParamName];
                    }
                    if (!string.IsNullOrEmpty(pii.KParamName))
                    {
                        pii.KParam = ParamNames[pii.KParamName];
                    }
                }
            }
            return true;
        }
    }

    /// <summary>
    /// One write command from the commands section: function code, register and value as read from
    /// XML.
    /// </summary>
    public class DeviceCommand
    {
        public CommandType Type;
        public string Name;
        public uint RegNumber;
        public uint ModbusFunction;
        public uint Value;
    }

    /// <summary>
    /// One read request from the requests section: function code, first register and register
    /// count.
    /// </summary>
    public class RequestInfo
    {
        public uint RegNumber;
        public uint RegCount;
        public uint ModbusFunction;
    }
}
