/*
 * Nests a COM-visible dialog page that edits AdvancedOptions, since Visual Studio option pages
 * must be COM-visible.
 */
using Community.VisualStudio.Toolkit;
using Microsoft.VisualStudio.Shell;
using System.Runtime.InteropServices;

namespace BrasaTor.Options 
{
    class OptionsProvider
    {
        [ComVisible(true)]
        public class VelvelinOptions : BaseOptionPage<AdvancedOptions> { }
    }
}
