/*
 * Command codes that tag each response and event, result codes for connect and output requests,
 * and module kinds.
 */
namespace DataManMoxa.Enumerations
{
    public enum REQ_COMMAND_CODE : uint
    {
        CONNECT,
        DISCONNECT,
        GET_OBJECT,
        ALARM_STATUS,
        ALARM_OUT_CONTROL
    }

    public enum MOXA_RES_CODE
    {
        NOERR,
        ERR_LOGIN_ID,
        ERR_NETWORK
    }

    public enum MODULE_TYPE
    {
        ALARM_IN,
        ALARM_OUT,
        OTHER
    }

    public enum MODULE_CHANNEL
    {
        // The first channel of a module.
        DI_FIRST = 0,
        /// <summary>
        /// DO_FIRST has the same value 0 as DI_FIRST, so ToString of 0 may give either name.
        /// </summary>
        DO_FIRST = 0
    }
}
