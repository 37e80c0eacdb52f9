/*
 * Checks SingleMeasurement against device reply lines, recent-session rows and saved F920 rows,
 * and checks its validate step against ValidationProfile rules. Each parse call picks its input
 * shape with the last character argument: 's' for a device line, 'r' for a stored Raw text and 'f'
 * for a saved row. The round-trip tests feed one parse result into a second parse and compare the
 * fields. The profile tests serialize ValidationProfileList with XmlSerializer and validate
 * against the profile read back.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using Controller_Win;
using Xunit;

namespace Controller_Win.Tests
{
    public class SingleMeasurementTests
    {
        // A reply to "@get data" as ControllerClient.processReceivedMessage receives it.
        const string DataLine = "data,12,12/14/2026,14:15:30,Continuous,1.5,20.9,0.04,55.0,21.5,300\n";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every test.
        /// Thread-default and current culture are both set, so threads started later parse "1.5"
        /// and "12/14/2026" the same way.
        /// </summary>
        public SingleMeasurementTests()
        {
            // Numbers and dates read the same on every machine.
            CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture = new CultureInfo("en-US");
        }

        static ValidationProfile DefaultProfile()
        {
            var profile = new ValidationProfile();
            // The profile built here passes CO2 0.04, O2 20.9 and C2H4 1.5, and holds three rules
            // once read back from XML.
            profile.createDefaultProfile("default");
            return profile;
        }

        // The continuous reading that DataLine, and the SPORTSENSE line, carry.
        static void AssertDataLineReading(SingleMeasurement m)
        {
            Assert.Equal(MEASUREMODE.CONTINUOUS, m.measureMode);
            Assert.Equal(1.5f, m.C2H4);
            Assert.Equal(20.9f, m.O2);
            Assert.Equal(0.04f, m.CO2);
            Assert.Equal(55.0f, m.RH);
            Assert.Equal(21.5f, m.Temperature);
            Assert.Equal(300f, m.Flow);
        }

        [Fact]
        public void Parse_device_data_line_reads_values_mode_and_raw()
        {
            var m = new SingleMeasurement();

            // A null profile means no judgement, so validation stays "N/A". Raw keeps the text
            // from the date onward and drops the leading "data,12,".
            Assert.True(m.parse(DataLine, DEVICETYPE.F950, null, 's'));

            // Date and Time are separate DateTime values, so only the date part of one and the
            // time of day of the other are checked.
            Assert.Equal(new DateTime(2026, 12, 14), m.Date.Date);
            Assert.Equal(new TimeSpan(14, 15, 30), m.Time.TimeOfDay);
            AssertDataLineReading(m);
            Assert.Equal("12/14/2026,14:15:30,Continuous,1.5,20.9,0.04,55.0,21.5,300\n", m.Raw);
            Assert.Equal("N/A", m.validation);
        }

        [Theory]
        [InlineData("Monitor", MEASUREMODE.CONTINUOUS)]
        [InlineData("Trigger", MEASUREMODE.TRIGGER)]
        [InlineData("Fixed", MEASUREMODE.FIXED_VOL)]
        public void Parse_maps_the_mode_field(string mode, MEASUREMODE expected)
        {
            var m = new SingleMeasurement();

            // Each device word maps to its own mode: Monitor gives CONTINUOUS, Trigger gives
            // TRIGGER and Fixed gives FIXED_VOL.
            Assert.True(m.parse(DataLine.Replace("Continuous", mode), DEVICETYPE.F950, null, 's'));

            Assert.Equal(expected, m.measureMode);
        }

        [Fact]
        public void Parse_line_with_too_few_fields_fails()
        {
            // With only three fields the line is refused, and parse returns false without
            // throwing.
            Assert.False(new SingleMeasurement().parse("data,12,12/14/2026", DEVICETYPE.F950, null, 's'));
        }

        [Fact]
        public void Recent_session_row_reads_back_with_raw_mode()
        {
            var device = new SingleMeasurement();
            device.parse(DataLine.Replace("Continuous", "Trigger"), DEVICETYPE.F950, null, 's');

            // The recent files hold each reading's Raw text.
            var row = new SingleMeasurement();
            // 'r' reads a line without the "data,N," prefix, so the values and the mode word
            // "Trigger" come back unchanged.
            Assert.True(row.parse(device.Raw, DEVICETYPE.F950, null, 'r'));

            Assert.Equal(device.Date, row.Date);
            Assert.Equal(device.Time, row.Time);
            Assert.Equal(MEASUREMODE.TRIGGER, row.measureMode);
            Assert.Equal(device.C2H4, row.C2H4);
            Assert.Equal(device.O2, row.O2);
            Assert.Equal(device.CO2, row.CO2);
            Assert.Equal(device.RH, row.RH);
            Assert.Equal(device.Temperature, row.Temperature);
            Assert.Equal(device.Flow, row.Flow);
        }

        [Fact]
        public void Saved_F920_row_reads_back_with_filtered_mode()
        {
            var m = new SingleMeasurement();
            // A flow of a thousand or more must not gain a group separator, which would split the field.
            m.parse(DataLine.Replace("Continuous", "Trigger").Replace(",300\n", ",1500\n"), DEVICETYPE.F920, DefaultProfile(), 's');
            m.note = "bench";

            string row = m.ToString(DEVICETYPE.F920);
            // An F920 row is built from the date as "dd MMM yyyy", the time, the mode word, C2H4
            // written as N/A, O2, CO2, the flow with one decimal (1500 becomes "1500.0"), the
            // verdict and the note. RH and temperature are left out.
            Assert.Equal("14 Dec 2026,14:15:30,Trigger,N/A,20.9,0.04,1500.0,Pass,bench\n", row);

            var back = new SingleMeasurement();
            // The newline is trimmed, as it would be when a saved file is read line by line.
            Assert.True(back.parse(row.TrimEnd('\n'), DEVICETYPE.F920, null, 'f'));

            // N/A in the C2H4 column reads back as 0, and writing the row again gives the same
            // text.
            Assert.Equal(0f, back.C2H4);
            Assert.Equal(row, back.ToString(DEVICETYPE.F920));
        }

        [Fact]
        public void Validate_with_default_profile_passes_values_in_range()
        {
            var m = new SingleMeasurement { CO2 = 0.04f, O2 = 20.9f, C2H4 = 1.5f };

            SingleMeasurement.validate(m, DefaultProfile());

            Assert.Equal("Pass", m.validation);
        }

        [Theory]
        [InlineData(101f, 20.9f, 1.5f)]
        [InlineData(0.04f, -1f, 1.5f)]
        [InlineData(0.04f, 20.9f, 150f)]
        public void Validate_fails_on_any_value_outside_its_rule(float co2, float o2, float c2h4)
        {
            var m = new SingleMeasurement { CO2 = co2, O2 = o2, C2H4 = c2h4 };

            SingleMeasurement.validate(m, DefaultProfile());

            Assert.Equal("Fail", m.validation);
        }

        [Fact]
        public void Validate_without_profile_keeps_a_verdict_and_marks_none_NA()
        {
            var judged = new SingleMeasurement { validation = "Fail" };
            var unjudged = new SingleMeasurement();

            // Without a profile, an existing verdict is kept and an empty one becomes "N/A".
            SingleMeasurement.validate(judged, null);
            SingleMeasurement.validate(unjudged, null);

            Assert.Equal("Fail", judged.validation);
            Assert.Equal("N/A", unjudged.validation);
        }

        [Fact]
        public void Profiles_saved_and_read_as_profiles_xml_still_judge_measurements()
        {
            // The serializer and shape that Setting_window uses for profiles.xml.
            var list = new ValidationProfileList();
            list.Profiles.Add(DefaultProfile());
            // The changed maximum must survive serialization for the measurement below to be
            // judged against it.
            list.Profiles[0].Rules[0].Max = 1f;
            var serializer = new XmlSerializer(typeof(ValidationProfileList));
            var xml = new StringWriter();
            serializer.Serialize(xml, list);

            var read = (ValidationProfileList)serializer.Deserialize(new StringReader(xml.ToString()));
            var m = new SingleMeasurement { CO2 = 2f, O2 = 20.9f };
            SingleMeasurement.validate(m, read.Profiles[0]);

            Assert.Equal("default", read.Profiles[0].ProfileName);
            Assert.Equal(3, read.Profiles[0].Rules.Count);
            Assert.Equal("Fail", m.validation);
        }

        [Fact]
        public void Parse_sportsense_line_skips_the_sixth_field_and_is_not_validated()
        {
            var m = new SingleMeasurement();

            // A SPORTSENSE line has no mode word, so the sixth field (99) is skipped and the rest
            // map to C2H4, O2, CO2, RH, temperature and flow. The mode still comes out CONTINUOUS.
            Assert.True(m.parse("data,3,12/14/2026,09:00:00,1.5,99,20.9,0.04,55.0,21.5,300", DEVICETYPE.SPORTSENSE, DefaultProfile(), 's'));

            AssertDataLineReading(m);
            // Even with a profile given, this device type leaves Raw empty and validation null.
            Assert.Equal("", m.Raw);
            Assert.Null(m.validation);
        }
    }
}
