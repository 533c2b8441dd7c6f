using DataManMoxa.Enumerations;

namespace DataManMoxa.DataStructure
{
    public class ModuleInfo
    {
        public MODULE_TYPE moduleType;

        // The module's number among the modules of its own type, from 1, in slot order.
        public uint moduleNumber;

        // The module's slot: its moduleList index + 1, since slot 0 is the adapter.
        public int moduleSequence;

        // The cached state of output channel i.
        public bool[] alarmOutArray = new bool[MoxaDevice.CHANNEL_COUNT];

        public ModuleInfo(string hexTypeCode)
        {
            // The first digit of the type code gives the kind of module: 1 for digital input
            // (alarm in), 2 for digital output (alarm out).
            if (hexTypeCode.StartsWith("1"))
            {
                moduleType = MODULE_TYPE.ALARM_IN;
            }
            else if (hexTypeCode.StartsWith("2"))
            {
                moduleType = MODULE_TYPE.ALARM_OUT;
            }
            else
            {
                moduleType = MODULE_TYPE.OTHER;
            }
        }

        // Packs the cached output state into one word, channel i in bit i.
        public int GetAlarmOutHex()
        {
            int hexValue = 0;

            for (var i = 0; i < MoxaDevice.CHANNEL_COUNT; i++)
            {
                if (alarmOutArray[i])
                {
                    hexValue |= 1 << i;
                }
            }
            return hexValue;
        }
    }
}
