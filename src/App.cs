using System.Windows;

namespace HD7xxx_Series_UEFI_Patch_Tool
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
