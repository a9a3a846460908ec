/*
 * Describes one transceiver group as an HwConfig subtype that names its receiver, source and other
 * module resources. The constructor fills safe defaults, and ToString shows the group name.
 */
using System;
using Agilent.ObtPhysics.ModuleDriver.Core;
using System.Xml.Serialization;

namespace Agilent.ObtPhysics.ModuleDriver
{
    [Serializable]
    public class B2Config : HwConfig
    {
        public B2Config()
        {
            M9430AGroup = "defaultGroup";
            M9300A = "";
            M9430AS = "";
            M9430AR = "";
            // Assigning "" runs the option parser, so an empty dictionary exists and IsSimulated
            // reads false instead of touching an unset field.
            DriverOptions = "";
            UsePse = false;
        }
        
        public string M9430AR { get; set; }
        public string M9430AS { get; set; }
        public string M9300A { get; set; }
        public string Chassis { get; set; }
        public bool SingleQueue { get; set; }
        public bool UsePse { get; set; }

        public override string ToString()
        {
            return M9430AGroup;
        }

        /// <summary>
        /// Checks run in order: alias, simulation, receiver, then source, so only the first missing
        /// module is reported. With both modules empty, the receiver message is returned; M9300A is
        /// not checked.
        /// </summary>
        public override bool ValidateConfiguration(out string configError)
        {
            configError = "";
            if (!string.IsNullOrEmpty(Alias))
                return true;   // for alias

            if (this.IsSimulated)
                return true;

            if (string.IsNullOrEmpty(M9430AR))
            {
                configError = "The M9430A Transceiver requires an M9430A Receiver module";
                return false;
            }
            if (string.IsNullOrEmpty(M9430AS))
            {
                configError = "The M9430A Transceiver requires an M9430A Source module";
                return false;
            }

            return true;
        }
    }
}
