using System.Windows;

namespace ProjectDatabase
{
    public partial class App : Application
    {
    }
}
