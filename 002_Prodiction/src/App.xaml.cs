namespace Prodiction
{
    using System.Windows;

    public partial class App : Application
    {
    }
}
