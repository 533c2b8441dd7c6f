// Stand-in for the error codes of the vendor's MXIO .NET library: MX_OK and the failures that
// MXIO_CS in this folder returns.
namespace MOXA_CSharp_MXIO
{
    public enum MOXA_ERR_CODE
    {
        MX_OK = 0,
        CONNECT_FAIL,
        HANDLE_UNKNOWN,
        NO_REPLY,
        DEVICE_REFUSED
    }
}
