/*
 * Chooses what the process does at startup from its command-line switches, each branch ending the
 * process with an exit code. In order: it applies a staged launcher update, checks for and
 * downloads a launcher update, resumes a pending update recovery, runs a headless install that
 * writes a JSON result file, or uninstalls. Otherwise it opens the main window. An installed copy
 * first tries to become the single primary instance. A secondary instance only signals the primary
 * and then exits.
 */
using CyroZo.Core;
using CyroZo.Desktop;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
namespace CyroZo;

public partial class App:Application
{
    /// <summary>
    /// Set only for installed, non-standalone runs. OnExit disposes it.
    /// </summary>
    private LauncherLifecycle? _instance;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // --setup forces the standalone window further down, even for an installed executable.
        var setupDialog=e.Args.Contains("--setup");
        if(e.Args.Contains("--apply-launcher-update"))
        {
            // Keeps the application alive through the awaited work while no window exists, so only
            // the explicit Shutdown(code) ends it.
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            try
            {
                // The worker's returned integer becomes the exit code. A missing path value is
                // passed as an empty string, and any exception exits with 1.
                Shutdown(await LauncherSelfUpdate.RunWorkerAsync(ReadArg(e.Args,"--apply-launcher-update")??"",LauncherConfig.AppUpdateUri,LauncherConfig.PublicKey()));
            }
            catch{Shutdown(1);}
            return;
        }
        if(e.Args.Contains("--update-launcher"))
        {
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            try
            {
                if(!LauncherInstaller.IsInstalledExecutable(Environment.ProcessPath))throw new InvalidOperationException("Сначала установите лаунчер.");
                // A VelmeTix process counts as blocking only when it runs this same executable
                // path, so other installs do not hold up the update. The current process is always
                // excluded.
                foreach(var processName in new[]{"ArmaReforger","ArmaReforgerSteam","VelmeTix"})
                    foreach(var process in Process.GetProcessesByName(processName))using(process)
                        if(process.Id!=Environment.ProcessId&&(processName!="VelmeTix"||string.Equals(process.MainModule?.FileName,Environment.ProcessPath,StringComparison.OrdinalIgnoreCase)))
                            throw new IOException("Закройте игру и выберите «Выйти» у значка лаунчера в области уведомлений перед обновлением.");
                using var client=new LauncherUpdateClient(LauncherConfig.AppUpdateUri,LauncherConfig.PublicKey(),Path.Combine(LauncherStorage.DataRoot,"app-updates"));
                // The version is compared as three parts, for example 1.2.3.
                var current=typeof(App).Assembly.GetName().Version!.ToString(3);
                var release=await client.CheckAsync(current,CancellationToken.None);
                // A null release means no update is offered, and the process exits with 0.
                if(release!=null)
                {
                    var staged=await client.DownloadAsync(release,cancellationToken:CancellationToken.None);
                    // The apply step runs in the newly started process while this one exits with
                    // 0. If Start returns null, the IOException leads to exit code 1.
                    using var process=Process.Start(LauncherSelfUpdate.PrepareApply(Environment.ProcessPath,staged))??throw new IOException("Не удалось запустить обновление.");
                }
                Shutdown(0);
            }catch(Exception ex){MessageBox.Show("Не удалось обновить лаунчер: "+ex.Message,"Contoso Portal");Shutdown(1);}
            return;
        }
        // Recovery is not checked for acknowledgement or install runs. If a recovery start is
        // pending, that process is launched and this one exits.
        if(!e.Args.Contains("--update-ack")&&!e.Args.Contains("--install-launcher")&&!e.Args.Contains("--install"))try
        {
            if(LauncherSelfUpdate.PendingRecovery(Environment.ProcessPath) is {} recovery){Process.Start(recovery);Shutdown();return;}
        }
        catch(Exception ex){MessageBox.Show("Не удалось восстановить обновление: "+ex.Message,"Contoso Portal");Shutdown(1);return;}
        if(e.Args.Contains("--install")||e.Args.Contains("--install-launcher"))
        {
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            // Cleared when it points inside the target, so no result file is written into the
            // install folder.
            string? resultPath=ReadArg(e.Args,"--result");
            int code=0;Exception? failure=null;
            try
            {
                var target=ReadArg(e.Args,"--target")??throw new ArgumentException("--target is required");
                var fullTarget=Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
                var fullResult=resultPath is null?null:Path.GetFullPath(resultPath).TrimEnd(Path.DirectorySeparatorChar);
                // The separator is appended before the prefix test. With target C:\Games\App,
                // C:\Games\App\r.json is rejected, while C:\Games\AppX\r.json is accepted.
                if(fullResult!=null&&(fullResult.Equals(fullTarget,StringComparison.OrdinalIgnoreCase)||fullResult.StartsWith(fullTarget+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)))
                {resultPath=null;throw new ArgumentException("Диагностика должна сохраняться вне папки установки.");}
                if(e.Args.Contains("--install-launcher"))
                {
                    var result=await new LauncherInstaller().InstallAsync(Environment.ProcessPath,target,new(e.Args.Contains("--desktop-shortcut"),e.Args.Contains("--startmenu-shortcut"),e.Args.Contains("--autostart"),e.Args.Contains("--register-uninstall")));
                    // Exit code 3 reports an install that succeeded but whose result file could
                    // not be written.
                    if(!await WriteResult(resultPath,new{ok=true,result}))
                    {Shutdown(3);return;}
                    Shutdown(0);return;
                }
                using var client=LauncherConfig.CreateHttpClient();
                var engine=new DownloadEngine(client,LauncherConfig.BaseUri,LauncherConfig.PublicKey(),null,"prototype");
                using var cancel=new CancellationTokenSource();
                // An absent or non-numeric value gives long.MaxValue, which never cancels. With
                // 1000, the token is canceled once a report shows 1000 or more network bytes.
                var cancelAt=long.TryParse(ReadArg(e.Args,"--cancel-after-bytes"),out var bytes)?bytes:long.MaxValue;
                var manifest=await engine.FetchManifestAsync(cancel.Token);
                // InlineProgress runs the callback synchronously inside Report, so cancellation is
                // requested during the same report.
                var installResult=await engine.InstallAsync(manifest,target,new InlineProgress(p=>{if(p.NetworkBytes>=cancelAt)cancel.Cancel();}),cancel.Token);
                if(!await WriteResult(resultPath,new{ok=true,result=installResult,version=manifest.Version,contentVersion=manifest.ContentVersion}))
                {Shutdown(3);return;}
                Shutdown(0);
            }catch(Exception ex){failure=ex;code=1;}
            // Cancellation exits with 2 and any other failure with 1. A failure to write the
            // result is ignored here.
            if(code==1){await WriteResult(resultPath,new{ok=false,canceled=failure is OperationCanceledException,message=failure!.Message});Shutdown(failure is OperationCanceledException?2:1);}
            return;
        }
        if(e.Args.Contains("--uninstall"))
        {
            ShutdownMode=ShutdownMode.OnExplicitShutdown;
            var ok=await UninstallBootstrap.RunAsync(e.Args);
            Shutdown(ok?0:1);
            return;
        }
        // A run is standalone when --setup is given, or when the executable is not installed and
        // --app is absent.
        bool standalone=setupDialog||(!e.Args.Contains("--app")&&!LauncherInstaller.IsInstalledExecutable(Environment.ProcessPath));
        if(!standalone)
        {
            _instance=new(Environment.ProcessPath);
            // A secondary instance asks the primary to show its window, unless told to start
            // hidden, and exits. Only IO and cancellation errors are caught.
            if(!_instance.IsPrimary)
            {
                try{await _instance.SignalAsync(!LauncherLifecycle.StartsHidden(e.Args));}
                catch(Exception ex) when(ex is IOException or OperationCanceledException)
                {
                    MessageBox.Show("Лаунчер уже запускается. Повторите открытие через несколько секунд.","Contoso Community");
                }
                Shutdown();
                return;
            }
        }
        var window=new MainWindow(ReadArg(e.Args,"--target"),standalone);
        MainWindow=window;
        // Not awaited. Reveal requests arrive off the UI thread, so they are marshaled through the
        // Dispatcher.
        _instance?.ListenAsync(()=>Dispatcher.BeginInvoke(window.Reveal));
        window.Start(!standalone&&LauncherLifecycle.StartsHidden(e.Args));
        // A launcher started by the update worker confirms its start; a refused confirmation exits
        // with 1 so that the worker restores the previous build.
        var ack=Array.IndexOf(e.Args,"--update-ack");
        // Reads the two values after the flag. If either is missing, the index exception is caught
        // and the process exits with 1.
        if(ack>=0)try{LauncherSelfUpdate.Acknowledge(e.Args[ack+1],e.Args[ack+2]);}
        catch(Exception){Shutdown(1);}
    }

    protected override void OnSessionEnding(SessionEndingCancelEventArgs e)
    {
        // Tells the window before the base handler runs so that it does not hold up a system
        // shutdown.
        if(MainWindow is MainWindow window)window.AllowSystemShutdown();
        base.OnSessionEnding(e);
    }

    protected override void OnExit(ExitEventArgs e){_instance?.Dispose();base.OnExit(e);}
    /// <summary>
    /// A null path counts as success. Any directory or write error returns false instead of
    /// throwing.
    /// </summary>
    private static async Task<bool> WriteResult(string? path,object result)
    {if(path==null)return true;try{Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);await File.WriteAllTextAsync(path,JsonSerializer.Serialize(result,new JsonSerializerOptions{WriteIndented=true}));return true;}catch(Exception){return false;}}
    private static string? ReadArg(string[] args,string name)
    {var i=Array.IndexOf(args,name);return i<0||i+1>=args.Length?null:args[i+1];}
    /// <summary>
    /// Calls the action directly on the reporting thread, without posting to a synchronization
    /// context.
    /// </summary>
    private sealed class InlineProgress(Action<InstallProgress> action):IProgress<InstallProgress>{public void Report(InstallProgress value)=>action(value);}
}
