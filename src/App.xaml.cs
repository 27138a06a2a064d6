using System.Windows;

namespace Battery_Insider
{
    public partial class App : Application
    {
    }
}
