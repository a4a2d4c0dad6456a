/*
 * Keeps the list of devices in a project and mirrors it to an XML project file. Save writes one
 * device element per device, with its flags and template names. Load clears the list, rebuilds
 * each device from its element by matching a template file name, and shows or hides it as
 * recorded. While Load or Clear runs, _isLoad turns Save into a no-op.
 */
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace FrequencyConverterMonitor
{
    public class ProjectInfo
    {
        public string FileName;
        public MainWindow Owner;
        bool _isLoad;

        private List<DeviceInfo> _devices = new List<DeviceInfo>();
        public IEnumerable<DeviceInfo> Devices { get { return _devices; } }

        public void Add(DeviceInfo info)
        {
            _devices.Add(info);
        }

        public void Remove(DeviceInfo info)
        {
            _devices.Remove(info);
        }

        public void Save()
        {
            // Any Save reached while devices are being closed or rebuilt writes nothing, so a
            // half-built list never overwrites the file.
            if (_isLoad)
            {
                return;
            }

            try
            {
                var doc = new XmlDocument();
                doc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?>\r\n<project/>");
                foreach (var device in _devices)
                {
                    var deviceItemel = doc.CreateElement("device");
                    deviceItemel.SetAttribute("name", device.Name);
                    deviceItemel.SetAttribute("deviceNumber", device.DeviceNumber.ToString());
                    // bool.ToString writes "True" or "False", which Load reads back by the leading
                    // letter.
                    deviceItemel.SetAttribute("active", device.Active.ToString());
                    deviceItemel.SetAttribute("showSlide", device.IsShow.ToString());
                    deviceItemel.SetAttribute("showSetting", device.IsShowSetting.ToString());
                    deviceItemel.SetAttribute("configName", device.Config.Name);
                    deviceItemel.SetAttribute("configFileName", device.Config.FileName);
                    doc.DocumentElement.AppendChild(deviceItemel);
                }
                doc.Save(FileName);
            }
            catch (System.Exception e)
            {
                MessageBox.Show("Ошибка сохранения проекта:\r\n" + e.Message, "Ошибка", MessageBoxButton.OK);
            }
        }

        public void Load(string pName)
        {
            // Clear resets _isLoad to false on exit, so it is set again after the clear.
            FileName = pName;
            this.Clear();
            _isLoad = true;
            try
            {
                var doc = new XmlDocument();
                doc.Load(FileName);

                foreach (XmlElement devItemEl in doc.GetElementsByTagName("device"))
                {
                    try
                    {
                        string name = devItemEl.GetAttribute("name");
                        // A bad or missing deviceNumber throws and skips only this device.
                        int number = int.Parse(devItemEl.GetAttribute("deviceNumber"));
                        string configName = devItemEl.GetAttribute("configName");
                        string configFile = devItemEl.GetAttribute("configFileName");
                        // Any value that starts with t or T counts as true; a missing attribute
                        // reads as "" and gives false.
                        bool isActive = devItemEl.GetAttribute("active").StartsWith("t", System.StringComparison.CurrentCultureIgnoreCase);
                        bool isShow = devItemEl.GetAttribute("showSlide").StartsWith("t", System.StringComparison.CurrentCultureIgnoreCase);
                        bool isShowSetting = devItemEl.GetAttribute("showSetting").StartsWith("t", System.StringComparison.CurrentCultureIgnoreCase);
                        var di = new DeviceInfo() { MainWindow = Owner };
                        // Templates are rescanned from disk for each device element, and the match
                        // uses only the file name, ignoring case. A device whose template is not
                        // found is dropped, and the next Save leaves it out of the file.
                        var allTemplates = DeviceConfig.GetTempldates();
                        DeviceConfig usedConfig = null;
                        foreach (var t in allTemplates)
                        {
                            if (string.Equals(t.FileName, configFile, System.StringComparison.CurrentCultureIgnoreCase))
                            {
                                usedConfig = t;
                                break;
                            }
                        }
                        if (usedConfig != null)
                        {
                            di.Init(name, number, isActive, usedConfig);
                            Add(di);
                            if (isShow)
                            {
                                di.Show();
                            }
                            else
                            {
                                di.Hide();
                            }
                            if (isShowSetting)
                            {
                                di.ShowSettings();
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            { }

            _isLoad = false;
        }

        /// <summary>
        /// Changes the target file for this save and every later one.
        /// </summary>
        public void SaveAs(string pName)
        {
            FileName = pName;
            this.Save();

        }

        public void Clear()
        {
            _isLoad = true;
            try
            {
                // The loop walks a copy, so the list may change while devices close. An exception
                // stops the loop and leaves the list uncleared.
                foreach (var device in _devices.ToArray())
                {
                    device.Close();
                }
                _devices.Clear();
            }
            catch
            {
            }
            _isLoad = false;
        }
    }
}
