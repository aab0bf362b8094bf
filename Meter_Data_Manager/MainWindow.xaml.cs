/*
 * Code-behind for the main window; its constructor only loads the XAML-defined layout.
 */
using System.Windows;

namespace Meter_Data_Manager
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
        }
    }
}
