/*
 * Describes validation profiles for XML serialization: a list wraps profiles, and each profile
 * names a set of min/max rules. Constructors fill in non-null collections and defaults, so newly
 * built and deserialized objects start usable.
 */
using System;
using System.Collections.ObjectModel;
using System.Xml.Serialization;

namespace Controller_Win
{
    [XmlRoot("ProfileList")]
    public class ValidationProfileList
    {
        public ValidationProfileList()
        {
            Profiles = new ObservableCollection<ValidationProfile>();
        }
        public ObservableCollection<ValidationProfile> Profiles { get; set; }
    }


    public class ValidationProfile
    {
        [XmlElement("ProfileName")]
        public string ProfileName { get; set; }

        [XmlElement("Rules")]
        public ObservableCollection<ValidationRule> Rules { get; set; }

        public ValidationProfile()
        {
            ProfileName = "default";
            Rules = new ObservableCollection<ValidationRule>();
        }

        /// <summary>
        /// Appends three rules, each 0 to 100, without clearing existing ones, so calling twice
        /// leaves six rules; a null name makes String.Copy throw.
        /// </summary>
        public void createDefaultProfile(string name)
        {
            ProfileName = String.Copy(name);
            Rules.Add(new ValidationRule { rule = "CO2 %", Max = 100.0f, Min = 0.0f });
            Rules.Add(new ValidationRule { rule = "O2 %", Max = 100.0f, Min = 0.0f });
            Rules.Add(new ValidationRule { rule = "C2H4 ppm", Max = 100.0f, Min = 0.0f });
        }
    }

    public class ValidationRule
    {
        [XmlElement("rule")]
        public string rule { get; set; }

        [XmlElement("Min")]
        public float Min { get; set; }

        [XmlElement("Max")]
        public float Max { get; set; }

        /// <summary>
        /// A new rule accepts 0 to 100 until Min and Max are set.
        /// </summary>
        public ValidationRule()
        {
            this.rule = "rule";
            this.Min = 0.0f;
            this.Max = 100.0f;
        }
    }
}
