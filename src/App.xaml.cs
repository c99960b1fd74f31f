using System;
using System.Windows;
using System.Windows.Threading;
using System.Threading;

namespace LanteZa
{
     public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Held for the life of the app so the named mutex stays owned; if it were collected or
        /// released, a second instance could start.
        /// </summary>
        private Mutex _Mutex;
        private void Application_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        {
            MessageBox.Show("An unhandled " + e.Exception.GetType().ToString() + " has occured!\nYour application will quit now.");
        }
        private static UWFDataProvider m_dataProvider;

        /// <summary>
        /// Runs before any window is built. On failure a message is shown and the process ends, as
        /// the message says, since there is nothing to manage without the data provider.
        /// </summary>
        static App()
        {
            try
            {
                m_dataProvider = new UWFDataProvider();
            }
            catch
            {
                MessageBox.Show("Your application will quit now.", "UWF initialization failed");
                Environment.Exit(1);
            }
        }

        public static UWFDataProvider DataProvider
        {
            get
            {
                return m_dataProvider;
            }
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            bool createdNew;

            // The first instance takes ownership. Any later one sees createdNew false and shuts
            // down before the main window does real work.
            _Mutex = new Mutex(true, "UniqueLanteZa", out createdNew);

            if (!createdNew)
            {
                //app is already running! Exiting the application  
                Application.Current.Shutdown();
            }
        }
    }

}
