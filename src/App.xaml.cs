/*
 * Starts the app by setting the data grid library's license key, running base startup, then
 * hooking a handler that reports any unhandled exception in an error message box.
 */
using System;
using System.Windows;

namespace ArticleRatings {
  public partial class App : Application {
    protected override void OnStartup(StartupEventArgs e) {
      Xceed.Wpf.DataGrid.Licenser.LicenseKey = "XCEED-LICENSE-KEY-PLACEHOLDER";

      base.OnStartup(e);

      AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
    }

    void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
      // ToString gives the exception type, message and stack trace.
      MessageBox.Show(e.ExceptionObject.ToString(), "Unhandled Exception", MessageBoxButton.OK, MessageBoxImage.Error);
    }
  }
}
