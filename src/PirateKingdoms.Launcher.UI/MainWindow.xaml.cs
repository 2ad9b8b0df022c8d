/*
 * Drives the launcher window around an UpdateEngine built from embedded key and distribution
 * resources. Check fetches and verifies the signed release, then installs it on a worker thread
 * while progress updates the UI. The busy flag is shared by Check, Play, closing and the timer
 * refresh, so only one operation runs at a time. The window cannot close mid-operation, and the
 * engine is disposed once it has closed.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using PirateKingdoms.Launcher;

namespace PirateKingdoms.Launcher.UI;

public partial class MainWindow:Window
{
    /// <summary>
    /// Polling every two seconds keeps the Play and RUNNING state current when the game is started
    /// or closed outside the launcher.
    /// </summary>
    readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(2)};
    readonly UpdateEngine engine;readonly string url;CancellationTokenSource?operation;bool busy;
    public MainWindow(string?testRoot=null)
    {
        InitializeComponent();
        string key=Resource("PublicKey.pem");
        using JsonDocument doc=JsonDocument.Parse(Resource("Distribution.json"));
        url=doc.RootElement.GetProperty("manifestUrl").GetString()!;
        engine=new (testRoot??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"PirateKingdoms","Game"),key);
        Loaded+=async (_,_)=>await Check(false);
        // Closing during an operation is refused and the operation is cancelled, so the user has
        // to close again once it finishes.
        Closing+=(_,e)=>{if(!busy)return;e.Cancel=true;operation?.Cancel();Status.Text="Cancelling safely. Close the launcher again when the operation finishes.";};
        Closed+=(_,_)=>{timer.Stop();engine.Dispose();};
        timer.Tick+=(_,_)=>{if(!busy)Refresh();};timer.Start();
    }
    /// <summary>
    /// Single throws unless exactly one embedded resource name ends with the suffix.
    /// </summary>
    static string Resource(string suffix){Assembly assembly=Assembly.GetExecutingAssembly();using StreamReader reader=new(assembly.GetManifestResourceStream(assembly.GetManifestResourceNames().Single(n=>n.EndsWith(suffix)))!);return reader.ReadToEnd();}
    void Refresh()
    {
        bool running=UpdateEngine.GameRunning();
        // Any failure, including a failed verification of the installed release, shows Needs
        // repair and disables Play. Status is left alone while busy, so operation messages are not
        // overwritten.
        try{InstalledRelease?installed=engine.Installed();InstalledText.Text="INSTALLED  "+(installed==null?"Not installed":engine.Verify(installed.Signed,false).Version);PlayButton.IsEnabled=!busy&&!running&&installed!=null;}
        catch(Exception exception){InstalledText.Text="INSTALLED  Needs repair";PlayButton.IsEnabled=false;if(!busy)Status.Text=exception.Message;}
        PlayButton.Content=running?"RUNNING":"PLAY";CheckButton.IsEnabled=RepairButton.IsEnabled=!busy&&!running;
    }
    async Task Check(bool repair)
    {
        // busy is set before the first await, so repeated clicks return at once, and the token
        // cancels itself after 60 minutes.
        if(busy)return;busy=true;operation=new(TimeSpan.FromMinutes(60));CancelButton.Visibility=Visibility.Visible;Refresh();
        bool manifestFound=false;
        try
        {
            if(UpdateEngine.GameRunning())throw new IOException("Close Pirate Kingdoms before checking or installing updates.");
            // manifestFound becomes true only after verification succeeds, so a later 404 is
            // blamed on the game ZIP and not on the manifest.
            Status.Text="Checking signed release…";SignedRelease signed=await engine.Fetch(url,operation.Token);GameRelease release=engine.Verify(signed,true);manifestFound=true;
            LatestText.Text="LATEST  "+release.Version;Notes.Text=release.ReleaseNotes;
            // Progress created on the UI thread runs this callback there. For example, 52428800 of
            // 104857600 bytes gives 50, and speed text is added only when BytesPerSecond is above
            // zero.
            Progress<TransferProgress> progress=new(p=>{Progress.Value=p.Total>0?p.Bytes*100.0/p.Total:0;Status.Text=p.Status+(p.BytesPerSecond>0?$" • {p.Bytes/1048576.0:F1} / {p.Total/1048576.0:F1} MB • {p.BytesPerSecond/1048576.0:F1} MB/s":"");});
            await Task.Run(()=>engine.Install(signed,progress,repair,operation.Token));
            Status.Text=repair?"Repair complete. Ready to sail.":"Up to date. Ready to sail.";Progress.Value=100;
        }
        catch(OperationCanceledException){Status.Text="Update cancelled or timed out. Check again to retry."+InstallationHint();}
        catch(HttpRequestException exception)
        {
            Status.Text=(exception.StatusCode==System.Net.HttpStatusCode.NotFound?(manifestFound?"The signed manifest was found, but its game ZIP URL returned 404. Check the release tag and ZIP filename on GitHub.":"No published game release was found. The publisher needs to upload manifest.json."):"Cannot reach the update server. Check your internet connection and try again.")+InstallationHint();
        }
        catch(Exception exception){Status.Text=exception.Message+InstallationHint();}
        finally{busy=false;operation.Dispose();operation=null;CancelButton.Visibility=Visibility.Collapsed;Refresh();}
    }
    /// <summary>
    /// If reading the installed release throws, the hint points to Repair instead.
    /// </summary>
    string InstallationHint(){try{return engine.Installed()==null?" No game is installed yet.":" Your installed version is unchanged.";}catch{return " Use Repair Installation to restore the game.";}}
    async void Check_Click(object sender,RoutedEventArgs e)=>await Check(false);
    async void Repair_Click(object sender,RoutedEventArgs e)=>await Check(true);
    /// <summary>
    /// This only signals the token, and Check's cancellation handler reports the result.
    /// </summary>
    void Cancel_Click(object sender,RoutedEventArgs e)=>operation?.Cancel();
    async void Play_Click(object sender,RoutedEventArgs e)
    {
        if(busy)return;busy=true;Refresh();
        // Disposing the Process releases its handle without stopping the game, and the timer then
        // shows RUNNING.
        try{using Process process=await Task.Run(()=>engine.Play());Status.Text="Game started. Use its Host Game / Join Game menu.";}
        catch(Exception exception){Status.Text=exception.Message;}finally{busy=false;Refresh();}
    }
    /// <summary>
    /// Creating the folder first means Explorer has a real path to open even when nothing is
    /// installed.
    /// </summary>
    void Folder_Click(object sender,RoutedEventArgs e){try{InstalledRelease?installed=engine.Installed();string folder=installed==null?engine.Root:engine.Folder(installed);Directory.CreateDirectory(folder);Process.Start(new ProcessStartInfo("explorer.exe"){Arguments="\""+folder+"\"",UseShellExecute=true});}catch(Exception exception){Status.Text=exception.Message;}}
}
