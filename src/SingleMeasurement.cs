/*
 * Holds one gas and climate reading and converts it between a comma-separated line and typed
 * fields. parse picks a column layout from the device type and a mode letter, fills the fields,
 * and for non-SPORTSENSE devices calls validate to set Pass, Fail or N/A from a profile's min/max
 * rules. ToString writes the layout that mode 'f' reads back: date, time, mode, C2H4, O2, CO2,
 * flow, validation and note. The copy constructor gives an independent instance.
 */
using System;
using System.IO.Ports;
using System.Windows.Controls.Primitives;

namespace Controller_Win
{
    public class SingleMeasurement
    {
        public DateTime Date { get; set; }
        public DateTime Time { get; set; }

        public MEASUREMODE measureMode { get; set; }
        public float C2H4 { get; set; }
        public float CO2 { get; set; }
        public float O2 { get; set; }
        public float Temperature { get; set; }
        public float RH { get; set; }
        public float Flow { get; set; }
        public double GPS_lat { get; set; }
        public double GPS_long { get; set; }
        public String validation { get; set; } // Pass/Fail/N/A
        public string note { get; set; }

        /// <summary>
        /// Text after the second comma in modes 's' and 'r', empty for SPORTSENSE, and null until
        /// one of those sets it.
        /// </summary>
        public string Raw = null;
        public SingleMeasurement()
        {
            measureMode = MEASUREMODE.IDLE;
            note = "";
            validation = null;
        }

        public SingleMeasurement(SingleMeasurement m)
        {            
            // Date keeps only the day. Time is rebuilt from m.Date's day and m.Time's clock, so
            // sub-second parts are dropped.
            Date= new DateTime(m.Date.Year, m.Date.Month, m.Date.Day);
            Time = new DateTime(m.Date.Year, m.Date.Month, m.Date.Day, m.Time.Hour,m.Time.Minute,m.Time.Second);
            measureMode = m.measureMode;
            C2H4 = m.C2H4;
            CO2 = m.CO2;
            O2 = m.O2;
            Temperature = m.Temperature;
            RH = m.RH;
            Flow = m.Flow;
            GPS_lat = m.GPS_lat;
            GPS_long = m.GPS_long;
            if(m.validation != null)
                validation = String.Copy(m.validation);
            if (m.Raw != null)
                Raw = string.Copy(m.Raw);
            // Unlike validation and Raw, note is copied without a null check, so m.note must be
            // set; the default constructor sets it to "".
            note = string.Copy(m.note);
        }

        /// <summary>
        /// Returns false on any exception, such as too few columns or a bad date, but fields
        /// assigned before the failure keep their new values. For a non-SPORTSENSE device with a
        /// mode other than 's', 'r' or 'f', only validate runs and it returns true.
        /// </summary>
        public bool parse(string message, DEVICETYPE devType, ValidationProfile validation_profile, char mode)
        {
            try
            {
                if (devType != DEVICETYPE.SPORTSENSE)
                {
                    var x = message.Split(',');

                    // Mode 's' has two leading columns before the date, so every later index is
                    // two higher than in mode 'r'.
                    if (mode == 's')
                    {
                        Date = DateTime.Parse(x[2]);
                        Time = DateTime.Parse(x[3]);
                        // The mode column is matched by substring: "Monitor" or "Continuous" gives
                        // CONTINUOUS, "Trigger" gives TRIGGER, and any other text gives FIXED_VOL.
                        if (x[4].Contains("Monitor") || x[4].Contains("Continuous"))
                            measureMode = MEASUREMODE.CONTINUOUS;
                        else if (x[4].Contains("Trigger"))
                            measureMode = MEASUREMODE.TRIGGER;
                        else
                            measureMode = MEASUREMODE.FIXED_VOL;
                        C2H4 = parseMeasure(x[5]);
                        O2 = parseMeasure(x[6]);
                        CO2 = parseMeasure(x[7]);
                        RH = parseMeasure(x[8]);
                        Temperature = parseMeasure(x[9]);
                        Flow = parseMeasure(x[10]);
                        // For "a,b,01 Jan 2020,..." Raw starts at the date column. If fewer than
                        // two commas exist, GetNthIndex returns -1 and Raw is the whole message.
                        Raw = message.Substring(GetNthIndex(message, ',', 2) + 1);
                    }
                    else if (mode == 'r') //raw
                    {
                        Date = DateTime.Parse(x[0]);
                        Time = DateTime.Parse(x[1]);
                        if (x[2].Contains("Monitor") || x[2].Contains("Continuous"))
                            measureMode = MEASUREMODE.CONTINUOUS;
                        else if (x[2].Contains("Trigger"))
                            measureMode = MEASUREMODE.TRIGGER;
                        else
                            measureMode = MEASUREMODE.FIXED_VOL;
                        C2H4 = parseMeasure(x[3]);
                        O2 = parseMeasure(x[4]);
                        CO2 = parseMeasure(x[5]);
                        RH = parseMeasure(x[6]);
                        Temperature = parseMeasure(x[7]);
                        Flow = parseMeasure(x[8]);
                        // In this layout the second comma follows the time, so Raw starts at the
                        // mode column.
                        Raw = message.Substring(GetNthIndex(message, ',', 2) + 1);
                    }
                    else if (mode == 'f')
                    {
                        // This layout has no RH or Temperature. It takes validation and note from
                        // the text, and because validation is then non-null, a null profile keeps
                        // it.
                        Date = DateTime.Parse(x[0]);
                        Time = DateTime.Parse(x[1]);
                        if (x[2].Contains("Monitor") || x[2].Contains("Continuous"))
                            measureMode = MEASUREMODE.CONTINUOUS;
                        else if (x[2].Contains("Trigger"))
                            measureMode = MEASUREMODE.TRIGGER;
                        else
                            measureMode = MEASUREMODE.FIXED_VOL;
                        C2H4 = parseMeasure(x[3]);
                        O2 = parseMeasure(x[4]);
                        CO2 = parseMeasure(x[5]);
                        Flow = parseMeasure(x[6]);
                        validation = x[7];
                        note = x[8];
                    }
                    
                    validate(this, validation_profile);
                }
                else
                {
                    // Column 5 is skipped, and validate is not called, so validation keeps its
                    // earlier value.
                    var x = message.Split(',');
                    Date = DateTime.Parse(x[2]);
                    Time = DateTime.Parse(x[3]);
                    measureMode = MEASUREMODE.CONTINUOUS;
                    C2H4 = parseMeasure(x[4]);
                    O2 = parseMeasure(x[6]);
                    CO2 = parseMeasure(x[7]);
                    RH = parseMeasure(x[8]);
                    Temperature = parseMeasure(x[9]);
                    Flow = parseMeasure(x[10]);
                    Raw = "";
                }
            }
            catch (Exception e)// fail to parse
            {
                return false;
            }
            return true;
        }

        public String ToString(DEVICETYPE devType)
        {
            String csv = "";
            csv += Date.ToString("dd MMM yyyy,");
            csv += Time.ToString("HH:mm:ss,");
            // Every mode other than CONTINUOUS, including FIXED_VOL and IDLE, is written as
            // "Trigger".
            csv += measureMode == MEASUREMODE.CONTINUOUS ? "Continuous," : "Trigger,";
            if (devType == DEVICETYPE.F920)
                csv += "N/A,";
            else
                csv += C2H4.ToString("F1") + ",";
            csv += O2.ToString("F1") + ",";
            csv += CO2.ToString("F2") + ",";
            csv += Flow.ToString("F1") + ",";
            // A null validation gives an empty column.
            csv += validation + ",";
            csv += note+"\n";
            return csv;
        }

        /// <summary>
        /// With a profile, the result starts as "Pass", and the first rule whose bounds are broken
        /// sets "Fail" and stops the loop. Bounds are inclusive: CO2 5.2 against Min 0 and Max 5
        /// fails, while 5.0 passes. Rules whose names match none of the three checks are ignored.
        /// </summary>
        public static void validate(SingleMeasurement m,ValidationProfile validation_profile)
        {
            
            if (validation_profile != null)
            {
                m.validation = "Pass";
                foreach (ValidationRule rule in validation_profile.Rules)
                {
                    // "CO2" is tested first by substring, and O2 needs the exact text "O2 %", so a
                    // rule named "CO2 %" never checks O2.
                    if (rule.rule.Contains("CO2"))
                    {
                        if (m.CO2 < rule.Min || m.CO2 > rule.Max)
                        {
                            m.validation = "Fail";
                            break;
                        }
                    }
                    else if (rule.rule.Equals("O2 %"))
                    {
                        if (m.O2 < rule.Min || m.O2 > rule.Max)
                        {
                            m.validation = "Fail";
                            break;
                        }
                    }
                    else if (rule.rule.Contains("C2H4"))
                    {
                        if (m.C2H4 < rule.Min || m.C2H4 > rule.Max)
                        {
                            m.validation = "Fail";
                            break;
                        }
                    }
                }
            }            
            else
            {
                // Without a profile, an existing value such as one read in mode 'f' is kept; only
                // null becomes "N/A".
                if (m.validation == null)
                    m.validation = "N/A";
            }           
        }

        /// <summary>
        /// Returns the index of the nth occurrence of t, counting from 1, or -1 if there are fewer.
        /// For example, "a,b,c" with n 2 gives 3.
        /// </summary>
        public int GetNthIndex(string s, char t, int n)
        {
            int count = 0;
            for (int i = 0; i < s.Length; i++)
            {
                if (s[i] == t)
                {
                    count++;
                    if (count == n)
                    {
                        return i;
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// XORs the low byte of every character, so the result does not depend on character order.
        /// </summary>
        byte checksum(string msg)
        {
            byte csString = 0;
            int j = msg.Length;
            while (j-- != 0)
                csString ^= (byte)msg[j];

            return csString;
        }
        /// <summary>
        /// Any text that float.TryParse rejects, using the current culture, becomes 0, so a bad
        /// value cannot be told apart from a real zero.
        /// </summary>
        float parseMeasure(string measure)
        {
            float x;
            bool result = (float.TryParse(measure,out x));
            if (result)
                return x;
            return 0;
        }
    }
}
