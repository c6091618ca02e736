// Stand-in for SOLIDWORKS's interop assembly SolidWorks.Interop.sldworks: only the interfaces and
// members that src/ calls. SOLIDWORKS itself can't be had here; stubs/SolidWorksHost implements these.
namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        IModelDoc2 IActiveDoc2 { get; }
        bool SetAddinCallbackInfo2(int ModuleHandle, object AddinCallbacks, int Cookie);
        ICommandManager GetCommandManager(int Cookie);
        int SendMsgToUser2(string Message, int Icon, int Buttons);
        ITaskpaneView CreateTaskpaneView2(string Bitmap, string ToolTip);
        object Frame();
        IModelDoc2 IGetOpenDocumentByName2(string DocumentName);
    }

    public interface ICommandManager
    {
        ICommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint,
                                          int Position, bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup(int UserID);
    }

    public interface ICommandGroup
    {
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
                            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        bool Activate();
    }

    public interface ITaskpaneView
    {
        object AddControl(string ProgId, string LicenseKey);
        bool ShowView();
        bool DeleteView();
    }

    public interface IFrame
    {
        void SetStatusBarText(string Text);
    }

    public interface IModelDoc2
    {
        string GetTitle();
        string GetPathName();
        int GetType();
        IModelDocExtension Extension { get; }
        IConfiguration IGetActiveConfiguration();
        object GetConfigurationNames();
    }

    public interface IModelDocExtension
    {
        // The interop exposes CustomPropertyManager[ConfigName] as an indexed property, which C# calls this way.
        ICustomPropertyManager get_CustomPropertyManager(string ConfigName);
    }

    public interface ICustomPropertyManager
    {
        object GetNames();
        int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut,
                 out bool WasResolved, out bool LinkToProperty);
        string Get(string FieldName);
        int Set2(string FieldName, string FieldValue);
        int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
    }

    public interface IConfiguration
    {
        string Name { get; }
    }

    public interface IDrawingDoc
    {
        IView IGetFirstView();
    }

    public interface IView
    {
        string GetReferencedModelName();
        string ReferencedConfiguration { get; }
        IModelDoc2 ReferencedDocument { get; }
        object GetNextView();
    }
}
