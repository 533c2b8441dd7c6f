/*
 * Holds the adapter's identity, its network settings and its I/O modules in slot order. Once the
 * list is filled, SetModuleNumber has to run before GetModule can find anything, because until
 * then every moduleNumber is 0.
 */
using System.Collections.Generic;
using System.Linq;
using DataManMoxa.Enumerations;

namespace DataManMoxa.DataStructure
{
    public class MoxaInfo
    {
        public string DeviceName { get; set; }
        public string ModelName { get; set; }
        public string ModelType { get; set; }
        public string IpAddress { get; set; }
        public int Port { get; set; }
        public string Subnet { get; set; }
        public string Gateway { get; set; }
        public string MacAddress { get; set; }

        // The I/O modules in slot order: index 0 is slot 1.
        public List<ModuleInfo> moduleList = new List<ModuleInfo>();

        public void SetModuleNumber()
        {
            for (var i = 0; i < moduleList.Count; i++)
            {
                // Counts the modules of the same type up to and including index i. For types IN,
                // OUT, OTHER, OUT this gives 1, 1, 1, 2.
                moduleList[i].moduleNumber = (uint)moduleList.Take(i + 1).Count(m => m.moduleType == moduleList[i].moduleType);
                moduleList[i].moduleSequence = i + 1;
            }
        }

        public ModuleInfo GetModule(uint number, MODULE_TYPE type)
        {
            // Gives null when no module has that number and type.
            return moduleList.Find(m => m.moduleNumber == number && m.moduleType == type);
        }
    }
}
