/*
 * One output channel and its on or off state; responses also carry ResCode.
 */
using DataManMoxa.Enumerations;

namespace DataManMoxa.DataStructure
{
    public class AlarmOutControl
    {
        public int Module { get; set; }
        public int Channel { get; set; }
        public bool Action { get; set; }
        public MOXA_RES_CODE ResCode { get; set; }
    }
}
