namespace CATOrganizerSvcLib.My
{
    [global::Microsoft.VisualBasic.HideModuleNameAttribute(), global::System.Diagnostics.DebuggerNonUserCodeAttribute(), global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [Microsoft.VisualBasic.CompilerServices.StandardModule]
    internal sealed class MySettingsProperty
    {
        [global::System.ComponentModel.Design.HelpKeyword("My.Settings")]
        internal static global::CATOrganizerSvcLib.My.MySettings Settings
        {
            get
            {
                return global::CATOrganizerSvcLib.My.MySettings.Default;
            }
        }
    }
}
