using System.Windows;

namespace CompareRegistry
{
    public partial class App : Application
    {
    }
}
