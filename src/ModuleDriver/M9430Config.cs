/*
 * Internal class with no members besides an empty parameterless constructor.
 */
using Agilent.ObtPhysics.ModuleDriver.Core;
using System.Xml.Serialization;

namespace Agilent.ObtPhysics.ModuleDriver
{
    class M9430Config
    {
        public M9430Config()
        {
        }
    }
}
