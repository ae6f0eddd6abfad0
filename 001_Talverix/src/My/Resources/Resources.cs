/*
 * Gives access to the assembly's embedded resources named "Talverix.Resources" through one
 * ResourceManager created on first use, and keeps a culture setting that callers can store for
 * lookups.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Resources;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;

namespace Talverix.My.Resources
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0"), DebuggerNonUserCode(), StandardModule(), HideModuleName()]
    internal sealed class Resources
    {

        private static ResourceManager resourceMan;

        /// <summary>
        /// Stays null until a caller sets Culture, and it is only stored here, not applied by this
        /// class.
        /// </summary>
        private static CultureInfo resourceCulture;

        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                // The manager is built on the first read of this property, and every later read
                // returns that same instance.
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("Talverix.Resources", typeof(Resources).Assembly);
                }

                return resourceMan;
            }
        }

        [global::System.ComponentModel.EditorBrowsableAttribute(EditorBrowsableState.Advanced)]
        internal static CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

    }
}
