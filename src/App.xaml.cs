using System.Windows;

namespace BrilaVel;

public partial class App : Application
{
}
