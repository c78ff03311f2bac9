using System.Windows;

namespace ValdeTra;

public partial class App : Application
{
}
