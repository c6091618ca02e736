// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.swconst: only the enum members that
// src/ names, with SOLIDWORKS's documented numbers.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3
    }

    public enum swCustomInfoGetResult_e
    {
        swCustomInfoGetResult_NotPresent = 1
    }

    public enum swCustomInfoSetResult_e
    {
        swCustomInfoSetResult_OK = 0,
        swCustomInfoSetResult_LinkedProp = 3
    }

    public enum swCustomInfoType_e
    {
        swCustomInfoText = 30
    }

    public enum swCustomPropertyAddOption_e
    {
        swCustomPropertyReplaceValue = 2
    }

    public enum swMessageBoxIcon_e
    {
        swMbWarning = 1
    }

    public enum swMessageBoxBtn_e
    {
        swMbOk = 2
    }
}
