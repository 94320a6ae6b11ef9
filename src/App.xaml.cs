/*
 * Sets up log4net from the application configuration before the normal WPF startup runs.
 */
using System.Windows;

namespace BRIRIRO
{
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            log4net.Config.XmlConfigurator.Configure();
            base.OnStartup(e);
        }
    }
}
