/*
 * Checks the configuration types. An AppConfig holding a B2Config goes through an XmlSerializer
 * round trip. The DriverOptions string is parsed into a dictionary that drives IsSimulated.
 * ValidateConfiguration asks for receiver and source modules unless an alias or simulation is
 * given. DateUtil packs a date and time into a double and formats it back. Each test builds its
 * own objects, so no state is shared and the tests need no order.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using Agilent.ObtPhysics;
using Agilent.ObtPhysics.ModuleDriver;
using Xunit;

namespace ObtPhysics.Tests
{
    public class ConfigTests
    {
        [Fact]
        public void AppConfigKeepsB2ConfigFieldsThroughXml()
        {
            AppConfig config = new AppConfig();
            // The B2Config goes into the base HwConfigs list, so the IsType check below also shows
            // that the serializer keeps the derived type.
            config.HwConfigs.Add(new B2Config
            {
                M9430AGroup = "G1", M9430AR = "R", M9430AS = "S", M9300A = "REF",
                DriverOptions = "Simulate=true, Speed=2", LoadFirst = true
            });
            XmlSerializer serializer = new XmlSerializer(typeof(AppConfig));
            StringWriter writer = new StringWriter();
            serializer.Serialize(writer, config);

            // Reading back from the written text, rather than reusing the object, is what makes
            // the asserts below test the XML mapping.
            AppConfig read = (AppConfig)serializer.Deserialize(new StringReader(writer.ToString()));

            B2Config group = Assert.IsType<B2Config>(Assert.Single(read.HwConfigs));
            // ToString gives the group name set as M9430AGroup.
            Assert.Equal("G1", group.ToString());
            Assert.Equal(new[] { "R", "S", "REF" }, new[] { group.M9430AR, group.M9430AS, group.M9300A });
            Assert.Equal("Simulate=true, Speed=2", group.DriverOptions);
            // The key was written as "Speed" after a space, so lookups ignore case and keys are
            // trimmed.
            Assert.Equal("2", group.OptionDictionary["speed"]);
            Assert.True(group.LoadFirst);
            Assert.True(group.IsSimulated);
        }

        [Fact]
        public void DriverOptionsParsingRules()
        {
            // The entry "bad" has no '=' and "a=b=c" has two, so both are dropped. The spaces
            // around keys and values are trimmed, leaving two entries.
            B2Config config = new B2Config { DriverOptions = " SIMULATE = True , bad, a=b=c, x=1 " };
            Assert.Equal(2, config.OptionDictionary.Count);
            Assert.Equal("1", config.OptionDictionary["X"]);
            // The value "True" counts, so the simulate check ignores case, while "yes" below does
            // not.
            Assert.True(config.IsSimulated);

            config.DriverOptions = "Simulate=yes";
            Assert.False(config.IsSimulated);
            // An empty string gives an empty dictionary and no simulation, not an error.
            config.DriverOptions = "";
            Assert.Empty(config.OptionDictionary);
            Assert.False(config.IsSimulated);
        }

        [Fact]
        public void ValidateConfigurationRules()
        {
            string error;
            // An alias alone, or simulation alone, passes with no module addresses, and success
            // leaves the error string empty.
            Assert.True(new B2Config { Alias = "a" }.ValidateConfiguration(out error));
            Assert.True(new B2Config { DriverOptions = "Simulate=true" }.ValidateConfiguration(out error));
            Assert.Equal("", error);

            // With nothing set, the receiver is checked first, so its message wins. Adding the
            // receiver moves the failure on to the source.
            Assert.False(new B2Config().ValidateConfiguration(out error));
            Assert.Equal("The M9430A Transceiver requires an M9430A Receiver module", error);
            Assert.False(new B2Config { M9430AR = "R" }.ValidateConfiguration(out error));
            Assert.Equal("The M9430A Transceiver requires an M9430A Source module", error);
            Assert.True(new B2Config { M9430AR = "R", M9430AS = "S" }.ValidateConfiguration(out error));
        }

        [Fact]
        public void DateUtilPacksAndFormatsDates()
        {
            // The packed form is yyyyMMdd in the integer part and HHmmss as six fractional digits,
            // hence the comparison to six places.
            double packed = DateUtil.DateToDouble(new DateTime(2014, 3, 7, 9, 5, 2));
            Assert.Equal(20140307.090502, packed, 6);
            // The formatted text is month-day-year and hour:minute:second, with no leading zeros.
            Assert.Equal("3-7-2014 9:5:2", DateUtil.DoubleToDateString(packed));
            // A packed value past the calendar's range formats as the latest representable date
            // and time instead of throwing.
            Assert.Equal("12-31-9999 23:59:59", DateUtil.DoubleToDateString(123451399.996999));
            // A zero month and day read as 1, and a zero fraction reads as midnight.
            Assert.Equal("1-1-2014 0:0:0", DateUtil.DoubleToDateString(20140000));
        }
    }
}
