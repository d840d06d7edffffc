/*
 * Hands the assembly's simple name to NGettext.Wpf's composition root, then runs the base WPF
 * startup.
 */
using System.Windows;

namespace ZalteNo
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            NGettext.Wpf.CompositionRoot.Compose(typeof(App).Assembly.GetName().Name, null);

            base.OnStartup(e);
        }
    }
}
