using System.Windows;
using BrisaLia.Client.Application;
using BrisaLia.Client.Domain;

namespace BrisaLia.Client.App;

public static class Program
{
    /// <summary>
    /// WPF needs a single-threaded apartment on the UI thread.
    /// </summary>
    [STAThread]
    public static int Main()
    {
        ClientContext context;
        try
        {
            context = ClientContext.Create();
        }
        catch (ClientException ex)
        {
            MessageBox.Show($"{ex.Code}: {ex.Message}\n\n{ex.SuggestedAction}", "BrisaLia Client", MessageBoxButton.OK, MessageBoxImage.Error);
            return ExitCodes.For(ex.Code);
        }
        return new System.Windows.Application { ShutdownMode = ShutdownMode.OnMainWindowClose }.Run(new MainWindow(context));
    }
}
