/*
 * The input module, numbered among input modules, and the channel that an alarm event reports.
 */
namespace DataManMoxa.DataStructure
{
    public class AlarmStatus
    {
        public int Module { get; set; }
        public int Channel { get; set; }
    }
}
