/*
 * Holds hardware settings meant for XML serialization. AppConfig keeps an untyped list of HwConfig
 * entries, and the XmlInclude attribute lets the serializer read and write B2Config items in that
 * list. Each time DriverOptions is assigned, HwConfig parses it into a case-insensitive key/value
 * dictionary. IsSimulated and derived validation rules then read from that dictionary.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Agilent.ObtPhysics.ModuleDriver
{
    [Serializable]
    [XmlInclude(typeof(B2Config))]
    public class AppConfig
    {
        public System.Collections.ArrayList HwConfigs;
        public AppConfig() { HwConfigs = new System.Collections.ArrayList(); }
    }


    public class HwConfig
    {
        public HwConfig() {}

        public bool CommonHwControlInstance { get; set; }
        public int MaxRPMTemperature { get; set; }
        public string M9430AGroup { get; set; }

        [NonSerialized] private Dictionary<string, string> mOptionDictionary;
        [NonSerialized] private string mDriverOptions;
        public string DriverOptions
        {
            get { return mDriverOptions; }
            set 
            { 
                mDriverOptions = value; 
                // The dictionary is rebuilt on every assignment, so OptionDictionary always
                // matches the most recent option string, including after XML deserialization sets
                // the property.
                MakeDictionary(); 
            } 
        }
        public string Alias { get; set; }
        public bool LoadFirst;                 // load this config prior to all others

        [XmlIgnore]
        public Dictionary<string, string> OptionDictionary { get { return mOptionDictionary; } }
        /// <summary>
        /// Splits the option string on commas, then splits each part on '='. A part is kept only if
        /// it has exactly one '=', so "Simulate=true, Foo, A=b=c" gives just {Simulate: true}. Keys
        /// and values are trimmed, and a key repeated in any letter case makes Add throw.
        /// </summary>
        private void MakeDictionary()
        {
            string optionString = DriverOptions.Trim();

            mOptionDictionary = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase);
            if (string.IsNullOrEmpty(optionString))
                return;

            string[] options = optionString.Split(',');
            foreach (string o in options)
            {
                string[] keyValue = o.Split('=');

                if (keyValue.Length == 2)
                    mOptionDictionary.Add(keyValue[0].Trim(), keyValue[1].Trim());
            }
        }

        [XmlIgnore]
        public bool IsSimulated
        {
            // A missing or empty "Simulate" value gives false. Text that bool.TryParse rejects,
            // such as "yes", also gives false, while "TRUE" or " true " parse as true.
            get
            {
                string stringValue = "";
                mOptionDictionary.TryGetValue("Simulate", out stringValue);
                if (string.IsNullOrEmpty(stringValue))
                    return (false);

                bool boolValue = false;
                bool.TryParse(stringValue, out boolValue);
                return (boolValue);
            }
        }

        /// <summary>
        /// The base rule accepts every configuration; subclasses override it to add checks.
        /// </summary>
        public virtual bool ValidateConfiguration(out string configError)
        {
            configError = "";
            return (true);
        }
    }
}
