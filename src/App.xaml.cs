using System.Windows;
using System.Windows.Controls;

namespace Arduino_COM_Commands
{
    /// <summary>
    /// Application object with auto generated Main method - part of App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
