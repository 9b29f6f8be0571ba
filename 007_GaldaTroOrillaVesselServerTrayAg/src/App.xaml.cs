using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace GaldaTro.Orilla.Vessel.Server.TrayAgent
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : IDisposable
    {
        private SplashScreen _splashScreen;
        private Timer _timer;

        internal bool Stopping;

        /// <summary>Initializes a new instance of the App type.</summary>
        public App()
        {
            // NOTE: These exceptions wil not be visible when running from Visual Studio
            //       running the program standalone will work.
            AppDomain.CurrentDomain.UnhandledException += (o, args) => 
                LogException("AppDomain", (Exception) args.ExceptionObject);
            // Current already refers to this instance, because the base Application constructor
            // has run.
            Current.DispatcherUnhandledException += (o, args) => 
                LogException("Dispatcher", args.Exception);
            // Fires only when a faulted task whose exception was never observed is finalized, so
            // the log entry can appear long after the failure.
            System.Threading.Tasks.TaskScheduler.UnobservedTaskException += 
                (sender, args) => LogException("Task", args.Exception);
        }

        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // The app exits when the main window closes, even if other windows are still open.
            ShutdownMode = ShutdownMode.OnMainWindowClose;

            // Lower-cased so that /NoSplash and -NOSPLASH also match. The first element is the
            // executable path.
            List<string> parameters = 
                Environment.GetCommandLineArgs().Select(a => a.ToLower()).ToList();

            if (!parameters.Contains("/nosplash") && !parameters.Contains("-nosplash"))
            {
                _splashScreen = new SplashScreen("Splashscreen.jpg");
                // With false, the splash is not closed automatically when the main window loads. A
                // one-shot timer (5000 ms, period -1) or CloseSplashScreen closes it.
                _splashScreen.Show(false);

                // let the splashscreen fade away automatically after 5 seconds
                _timer = new Timer(TimerCallback, null, 5000, -1);
            }
        }

        /// <summary>
        /// Walks the InnerException chain. Each AggregateException also lists its inner exceptions
        /// by index. Output goes to the console only.
        /// </summary>
        private void LogException(string source, Exception exception)
        {
            string message = string.Format("An unhandled exception occurred in {0}:", source);

            Exception innerException = exception;
            while (innerException != null)
            {
                message += Environment.NewLine + innerException;

                AggregateException aggregateException = innerException as AggregateException;
                if (aggregateException != null)
                {
                    message += Environment.NewLine + "InnerExceptions:" + Environment.NewLine;
                    for (int index = 0; index < aggregateException.InnerExceptions.Count; index++)
                    {
                        Exception exception1 = aggregateException.InnerExceptions[index];
                        message += string.Format("{0}: {1}", index, exception1);
                    }
                }

                innerException = innerException.InnerException;
                if (innerException != null)
                {
                    message += Environment.NewLine;
                }
            }

            Console.WriteLine(message);
        }

        private void TimerCallback(object state)
        {
            // Runs on a thread-pool thread, not the UI thread, and fades out over half a second.
            _splashScreen.Close(TimeSpan.FromSeconds(0.5));
        }

        /// <summary>
        /// Closes the splash screen if it is shown.
        /// </summary>
        public void CloseSplashScreen()
        {
            // Null when the splash was suppressed by /nosplash.
            if (_splashScreen != null)
            {
                _splashScreen.Close(TimeSpan.Zero);
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Select text in textbox when it receives focus
            EventManager.RegisterClassHandler(typeof(TextBox), UIElement.GotFocusEvent,
                new RoutedEventHandler(TextBox_GotFocus));

            base.OnStartup(e);
        }

        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ((TextBox)sender).SelectAll();
        }

        private void Application_Exit(object sender, ExitEventArgs e)
        {
            Stopping = true;
        }


        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        // NOTE: Leave out the finalizer altogether if this class doesn't
        // own unmanaged resources itself, but leave the other methods
        // exactly as they are. 
        ~App()
        {
            // Finalizer calls Dispose(false)
            Dispose(false);
        }
        // The bulk of the clean-up code is implemented in Dispose(bool)
        protected virtual void Dispose(bool disposing)
        {
            // Only an explicit Dispose releases the timer. The finalizer path touches no managed
            // objects.
            if (disposing)
            {
                if (_timer != null)
                {
                    _timer.Dispose();
                    _timer = null;
                }
            }
        }
    }
}
