/*
 * xUnit tests of XmlHelper parsing. They cover the hex prefixes and suffixes and plain decimal
 * that StringToInt accepts, and GetInt and GetDouble reading attributes with defaults, blank
 * values, trailing units and a lower-case lookup of an upper-case name.
 */
using System.Xml;
using FrequencyConverterMonitor;
using Xunit;

public class XmlHelperTests
{
    static XmlElement Element(string xml)
    {
        var doc = new XmlDocument();
        doc.LoadXml(xml);
        return doc.DocumentElement;
    }

    [Theory]
    [InlineData("0x1F", 31u)]
    [InlineData("h1F", 31u)]
    [InlineData("1FH", 31u)]
    [InlineData("61448", 61448u)]
    [InlineData("", 0u)]
    public void StringToIntReadsHexFormsAndDecimal(string text, uint expected)
    {
        Assert.Equal(expected, XmlHelper.StringToInt(text));
    }

    [Fact]
    public void GetIntGivesDefaultForMissingOrBlankAttribute()
    {
        var el = Element("<request regNumber=\"0xF008\" regCount=\" \"/>");

        Assert.Equal(3u, XmlHelper.GetInt(el, "modbusFunction", 3));
        Assert.Equal(1u, XmlHelper.GetInt(el, "regCount", 1));
        Assert.Equal(0xF008u, XmlHelper.GetInt(el, "regNumber", 1));
    }

    [Fact]
    public void GetDoubleReadsLeadingNumberAndUpperCaseName()
    {
        // A comma decimal separator and trailing unit text are expected to be tolerated, so "12,5
        // Hz" reads as 12.5.
        var el = Element("<param minValue=\"12,5 Hz\" K=\"0.01\"/>");

        Assert.Equal(12.5, XmlHelper.GetDouble(el, "minValue"));
        Assert.Equal(0.01, XmlHelper.GetDouble(el, "k"));
    }
}
