using System.Windows;

namespace Quasarel.Telemetry.Agent;

public partial class App : Application
{
}
