/*
 * Holds serial line parameters and moves them between objects and XML; a new instance starts at
 * COM1, 9600 baud, 8 data bits, two stop bits. Clone copies all seven properties, so each holder
 * gets an independent instance. SaveToXml writes them as attributes of one element, and
 * LoadFromXml reads the same names back. The XmlAttribute marks let XmlSerializer store the
 * properties as attributes too.
 */
namespace FrequencyConverterMonitor
{
    using System;
    using System.IO.Ports;
    using System.Xml.Serialization;
    using System.Xml;

    public class SerialPortSettings
    {
        private string _port = "COM1";
        private int _speed = 9600;
        /// <summary>
        /// Parity and handshake start at their enum default, None.
        /// </summary>
        private Parity _parity ;
        private StopBits _stopBits = StopBits.Two;
        private Handshake _handShake ;
        private int _dataBits = 8;
        private bool _useLog;
        public SerialPortSettings Clone()
        {
            return new SerialPortSettings()
            {
                Port = Port,
                Speed = Speed,

                HandShake = HandShake,
                Parity = Parity,
                StopBits = StopBits,
                DataBits = DataBits,
                UseLog = UseLog
            };
        }
        public void SaveToXml(XmlElement xml)
        {
            // Enums and the bool are written by name through ToString, e.g. StopBits.Two as "Two",
            // the form Enum.Parse and bool.Parse read back.
            xml.SetAttribute("Port", Port);
            xml.SetAttribute("Speed", Speed.ToString());
            xml.SetAttribute("HandShake", HandShake.ToString());
            xml.SetAttribute("Parity", Parity.ToString());
            xml.SetAttribute("StopBits", StopBits.ToString());
            xml.SetAttribute("DataBits", DataBits.ToString());
            xml.SetAttribute("UseLog", UseLog.ToString());
        }
        public void LoadFromXml(XmlElement xml)
        {
            try
            {
                // Port checks HasAttribute because GetAttribute returns an empty string for a
                // missing attribute, which would otherwise replace the port name; the parsed
                // fields reject an empty string by throwing.
                if (xml.HasAttribute("Port"))
                {
                    Port = xml.GetAttribute("Port");
                }
            }
            catch { }
            // Each attribute is parsed in its own try, so a missing or malformed value, e.g.
            // Speed="fast", keeps the current setting while the rest still load.
            try
            {
                Speed = int.Parse(xml.GetAttribute("Speed"));
            }
            catch { }
            try
            {
                // Enum.Parse here is case-sensitive and also accepts numeric strings.
                HandShake = (Handshake)Enum.Parse(typeof(Handshake), xml.GetAttribute("HandShake"));
            }
            catch { }
            try
            {
                Parity = (Parity)Enum.Parse(typeof(Parity), xml.GetAttribute("Parity"));
            }
            catch { }
            try
            {
                StopBits = (StopBits)Enum.Parse(typeof(StopBits), xml.GetAttribute("StopBits"));
            }
            catch { }
            try
             {
                 DataBits = int.Parse(xml.GetAttribute("DataBits"));
             }
             catch { }
            try
            {
                UseLog = bool.Parse(xml.GetAttribute("UseLog"));
            }
            catch { }
        }

        [XmlAttribute]
        public bool UseLog
        {
            get
            {
                return _useLog;
            }
            set
            {
                _useLog = value;
            }
        }
        [XmlAttribute]
        public string Port
        {
            get
            {
                return _port;
            }
            set
            {
                _port = value;
            }
        }
        [XmlAttribute]
        public int Speed
        {
            get
            {
                return _speed;
            }
            set
            {
                _speed = value;
            }
        }
        [XmlAttribute]
        public Parity Parity
        {
            get
            {
                return _parity;
            }
            set
            {
                _parity = value;
            }
        }
        [XmlAttribute]
        public Handshake HandShake
        {
            get
            {
                return _handShake;
            }
            set
            {
                _handShake = value;
            }
        }
       
        [XmlAttribute]
        public StopBits StopBits
        {
            get
            {
                return _stopBits;
            }
            set
            {
                _stopBits = value;
            }
        }
     
        [XmlAttribute]
        public int DataBits
        {
            get
            {
                return _dataBits;
            }
            set
            {
                _dataBits = value;
            }
        }
        /// <summary>
        /// Builds a fresh instance on each access with the same values as a new object; UseLog
        /// stays false.
        /// </summary>
        public static SerialPortSettings Default 
        { 
            get
            {
                return new SerialPortSettings()
                { 
                    _dataBits = 8,
                     _handShake = Handshake.None,
                     _port = "COM1",
                     _parity = Parity.None,
                     _speed = 9600,
                     _stopBits = StopBits.Two
                };
            }
        }
    }
}
