namespace LanmeMex.App;

public partial class App : System.Windows.Application
{
}
