using System.Windows;

namespace ZenteDor
{
    public partial class App : Application
    {
    }
}
