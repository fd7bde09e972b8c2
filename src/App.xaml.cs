using System.Windows;

namespace ElviDor;

public partial class App : Application
{
}
