using System.Windows;

namespace RALSALIA
{
    public partial class App : Application
    {
        /// <summary>
        /// Shows the splash while MainWindow is built, then closes it once MainWindow is shown.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var splash = new Splash();
            splash.Show();

            var mainWindow = new MainWindow();
            MainWindow = mainWindow;
            mainWindow.Show();

            splash.Close();
        }
    }
}
