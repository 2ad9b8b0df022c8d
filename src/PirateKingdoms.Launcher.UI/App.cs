/*
 * Starts the launcher as one instance per user session, reports unhandled UI exceptions in a
 * message box so the app keeps running, and in smoke-test mode renders the main window off-screen
 * to a PNG and exits.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace PirateKingdoms.Launcher.UI;

public partial class App : Application
{
    Mutex?single;
    protected override void OnStartup(StartupEventArgs e)
    {
        // The mutex is owned until OnExit disposes it, so a second launch by the same user gets
        // created false and quits before any window exists.
        base.OnStartup(e);single=new Mutex(true,@"Local\PirateKingdomsLauncher-"+Environment.UserName,out bool created);if(!created){MessageBox.Show("Pirate Kingdoms Launcher is already open.");Shutdown();return;}
        DispatcherUnhandledException+=(_,args)=>{MessageBox.Show(args.Exception.Message,"Pirate Kingdoms Launcher");args.Handled=true;};
        bool smoke=e.Args.Length==2&&e.Args[0]=="--ui-smoke";
        // Smoke mode expects exactly "--ui-smoke <png path>" and installs into a
        // LauncherSmokeInstall folder beside that PNG.
        MainWindow window=new(smoke?Path.Combine(Path.GetDirectoryName(Path.GetFullPath(e.Args[1]))!,"LauncherSmokeInstall"):null);
        // After four seconds the off-screen window is captured at its actual size to the given
        // path, and the app shuts down.
        if(smoke){window.WindowStartupLocation=WindowStartupLocation.Manual;window.Left=-20000;window.Top=0;var capture=new DispatcherTimer{Interval=TimeSpan.FromSeconds(4)};capture.Tick+=(_,_)=>{capture.Stop();var bmp=new RenderTargetBitmap((int)window.ActualWidth,(int)window.ActualHeight,96,96,PixelFormats.Pbgra32);bmp.Render(window);PngBitmapEncoder png=new();png.Frames.Add(BitmapFrame.Create(bmp));using var stream=File.Create(e.Args[1]);png.Save(stream);Shutdown();};capture.Start();}
        window.Show();
    }
    protected override void OnExit(ExitEventArgs e){single?.Dispose();base.OnExit(e);}
}
