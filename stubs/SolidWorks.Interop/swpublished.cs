// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.swpublished: the add-in interface
// that SOLIDWORKS calls on load and unload.
namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}
