/*
 * xUnit tests of SerialPortSettings persistence to XML. One test writes every setting with
 * SaveToXml and checks that LoadFromXml reads each one back. The other corrupts one attribute and
 * checks that only that field keeps its prior value while the rest still load.
 */
using System.IO.Ports;
using System.Xml;
using FrequencyConverterMonitor;
using Xunit;

public class SerialPortSettingsTests
{
    /// <summary>
    /// Each test gets a fresh, empty root element, so no attributes carry over between tests.
    /// </summary>
    static XmlElement NewElement()
    {
        var doc = new XmlDocument();
        doc.LoadXml("<portsettings/>");
        return doc.DocumentElement;
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        var saved = new SerialPortSettings()
        {
            Port = "COM7",
            Speed = 19200,
            Parity = Parity.Even,
            StopBits = StopBits.One,
            DataBits = 7,
            HandShake = Handshake.RequestToSend,
            UseLog = true
        };
        var xml = NewElement();
        saved.SaveToXml(xml);

        var loaded = new SerialPortSettings();
        loaded.LoadFromXml(xml);

        Assert.Equal("COM7", loaded.Port);
        Assert.Equal(19200, loaded.Speed);
        Assert.Equal(Parity.Even, loaded.Parity);
        Assert.Equal(StopBits.One, loaded.StopBits);
        Assert.Equal(7, loaded.DataBits);
        Assert.Equal(Handshake.RequestToSend, loaded.HandShake);
        Assert.True(loaded.UseLog);
    }

    [Fact]
    public void MalformedAttributeKeepsItsValueWhileOthersLoad()
    {
        var xml = NewElement();
        new SerialPortSettings() { Port = "COM3", Parity = Parity.Odd }.SaveToXml(xml);
        // Replaces the Speed value written by SaveToXml with text that cannot be parsed.
        xml.SetAttribute("Speed", "fast");

        // The speed is preset so the assertion can show that the malformed attribute left it
        // unchanged.
        var loaded = new SerialPortSettings() { Speed = 38400 };
        loaded.LoadFromXml(xml);

        Assert.Equal(38400, loaded.Speed);
        Assert.Equal("COM3", loaded.Port);
        Assert.Equal(Parity.Odd, loaded.Parity);
    }
}
