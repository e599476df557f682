using System.Windows;

namespace BootMan
{
    public partial class App : Application
    {
    }
}
