using System.Windows;

namespace ACSetup
{
    public partial class App : Application { }
}
