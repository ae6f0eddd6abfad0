using Microsoft.VisualBasic.CompilerServices;
using System.ComponentModel;
using System.CodeDom.Compiler;
using System.Configuration;
using Microsoft.VisualBasic;
using System.Diagnostics;
using System.ComponentModel.Design;

namespace Talverix.My
{
    [GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "10.0.0.0"), EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
    internal sealed partial class MySettings : ApplicationSettingsBase
    {

        private static MySettings defaultInstance = (MySettings)ApplicationSettingsBase.Synchronized(new MySettings());

        [DebuggerNonUserCode()]
        public MySettings()
        {
        }

        public static MySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }

    }
}

namespace Talverix.My
{
    [StandardModule(), HideModuleName(), DebuggerNonUserCode()]
    internal sealed class MySettingsProperty
    {

        [HelpKeywordAttribute("My.Settings")]
        internal static MySettings Settings
        {
            get
            {
                return global::Talverix.My.MySettings.Default;
            }
        }

    }
}
