using System.Windows;

namespace Meter_Data_Manager
{
    public partial class App : Application
    {
    }
}
