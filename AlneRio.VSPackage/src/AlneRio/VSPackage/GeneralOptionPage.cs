/*
 * Options page backed by the type AlneRio.Options.OptionsPage in the AlneRio.Options assembly.
 */
using System.Runtime.InteropServices;

namespace AlneRio.VSPackage
{
    [Guid("00000000-0000-0000-0000-000000000000")]
    public class GeneralOptionPage : BaseOptionPage
    {
        public GeneralOptionPage() :
            base("AlneRio.Options.OptionsPage, AlneRio.Options")
        {
        }
    }
}
