/*
 * Main runs the program as a self-test, a settings window or an apply run, depending on the parsed
 * options. It first picks the settings directory through Storage.SelectDirectory, then refuses to
 * go on in Windows session 0. It takes a per-role named mutex, so only one settings window and one
 * apply run exist at a time. An apply run checks Engine.BlockReason, runs Engine against a
 * wallpaper driver and writes an optional report plus the rolling log. Exit codes: 0 done, 1
 * failure, 2 refused or nothing applied, 3 already running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
namespace TorvaRix.DeskTop {
  internal static class Program {
    public const string Version="1.1.6";
    public const int DevelopmentBuild=7;
    /// <summary>
    /// Yields text such as "1.1.6 · Build 7", which FocusSettings also uses to rebuild the window
    /// title.
    /// </summary>
    public static string DisplayVersion { get { return Version+" · Build "+DevelopmentBuild.ToString(); } }
    [DllImport("user32.dll",CharSet=CharSet.Unicode)]static extern IntPtr FindWindow(string cls,string title);
    [DllImport("user32.dll")]static extern bool ShowWindow(IntPtr hwnd,int cmd);[DllImport("user32.dll")]static extern bool SetForegroundWindow(IntPtr hwnd);
    [STAThread] static int Main(string[] args){
      string settingsDirectory=null,report=null;bool settings=false,diagnose=false;bool standalone=false;bool managedRequested=false;string testOutput=null;string guiSmoke=null;
      try{
        for(int i=0;i<args.Length;i++){
          // A value-taking option at the end of args makes args[++i] throw
          // IndexOutOfRangeException, which the outer catch turns into exit code 1, as with an
          // unknown option; --gui-smoke also turns on settings mode.
          switch(args[i]){ case "--settings":settings=true;break;case "--standalone":standalone=true;break;case "--managed":managedRequested=true;break;case "--diagnose":diagnose=true;break;case "--settings-dir":settingsDirectory=Path.GetFullPath(args[++i]);break;case "--report":report=Path.GetFullPath(args[++i]);break;case "--self-test":testOutput=Path.GetFullPath(args[++i]);break;case "--gui-smoke":guiSmoke=Path.GetFullPath(args[++i]);settings=true;break;default:throw new ArgumentException("지원하지 않는 옵션: "+args[i]); }
        }
        // Self-test returns before directory selection, so it never registers a standalone root in
        // Storage.
        if(testOutput!=null){Tests.Run(testOutput);return 0;}
        // Must run before any Storage call that checks IsStandalone, because it registers the
        // standalone product root those calls look up.
        settingsDirectory=Storage.SelectDirectory(AppDomain.CurrentDomain.BaseDirectory,settingsDirectory,standalone,managedRequested);
        // Smoke runs switch to a standalone layout under <guiSmoke>\Product, registering
        // <guiSmoke>\Product\Settings\DeskTop, so they never read or write the real settings.
        if(guiSmoke!=null){Directory.CreateDirectory(guiSmoke);settingsDirectory=Storage.SelectDirectory(Path.Combine(guiSmoke,"Product"),null,true,false);}
        // SYSTEM 같은 서비스 세션에서는 바탕화면을 바꾸지 않습니다. Session 0 means that only on
        // Windows; other platforms report 0 for every process.
        if(Environment.OSVersion.Platform==PlatformID.Win32NT&&Process.GetCurrentProcess().SessionId==0) throw new InvalidOperationException("로그인 사용자 세션에서 실행하세요. SYSTEM 서비스에서는 바탕화면을 변경하지 않습니다.");
        // Separate roles let the settings window and an apply run coexist while each stays single;
        // disposing the lease at the end of the block releases the mutex.
        using(InstanceLease lease=TryLock(settings?"Settings":"Apply")){
        if(lease==null){
          // 중복 실행 시 조작 창을 앞으로 가져오고 대화 상자를 띄우지 않습니다.
          if(settings)FocusSettings();return 3;
        }
        if(settings){
          Application.EnableVisualStyles();
          Application.SetCompatibleTextRenderingDefault(false);
          Application.Run(new SettingsForm(settingsDirectory,guiSmoke));
          return 0;
        }
        // 제한 조건을 가장 먼저 확인합니다.
        string block=Engine.BlockReason(File.Exists);
        if(block!=null){WriteReport(report,UserDisplay.Record(DateTimeOffset.UtcNow,"거절","제한 조건이 감지되어 바탕화면을 적용하지 않았습니다. 실행 조건을 확인하세요.",block));Log(settingsDirectory,block,"거절","제한 조건이 감지되어 바탕화면을 적용하지 않았습니다.");return 2;}
        using(WindowsWallpaper driver=new WindowsWallpaper()){
          Engine engine=new Engine(null);RunResult result=engine.Run(Storage.LoadSettings(settingsDirectory),settingsDirectory,Storage.LocalDirectory(settingsDirectory),driver,diagnose);
          string text="DeskTop "+DisplayVersion+Environment.NewLine+result;
          // Diagnose is always complete; otherwise Applied>0 with Kept>0 is partial, Applied>0
          // with Kept==0 complete, and Applied==0 awaiting confirmation.
          string state=diagnose?"완료":(result.Applied>0?(result.Kept>0?"일부완료":"완료"):"확인대기");
          string message=diagnose?"이미지와 해상도 진단을 마쳤습니다. 실제 바탕화면은 변경하지 않았습니다.":"바탕화면 적용 "+result.Applied+"대, 유지 "+result.Kept+"대. "+(result.Applied==0?"적용을 확인하지 못했습니다. 이미지와 실행 조건을 확인하세요.":"유지된 화면은 적용 완료로 간주하지 않습니다.");
          WriteReport(report,UserDisplay.Record(DateTimeOffset.UtcNow,state,message,text));
          // Diagnose runs write no log line, and exit 0 needs at least one applied screen or
          // diagnose mode; e.g. Applied=0, Kept=2 gives 2.
          if(!diagnose)Log(settingsDirectory,text,state,message);return result.Applied>0||diagnose?0:2;
        }
        }
      }catch(Exception ex){
        string failure="DeskTop "+DisplayVersion+" · "+ex;
        string userMessage="바탕화면 작업을 진행하지 못했습니다. 로그의 자세히보기에서 이유와 설정을 확인하세요.";
        // Errors while writing the report or log are swallowed so the process still returns 1.
        try{WriteReport(report,UserDisplay.Record(DateTimeOffset.UtcNow,"실패",userMessage,failure)); Log(settingsDirectory,failure,"실패",userMessage);}catch{}
        if(settings)MessageBox.Show(userMessage,"DeskTop",MessageBoxButtons.OK,MessageBoxIcon.Error);return 1;
      }
    }
    /// <summary>
    /// WaitOne(0) never blocks; an AbandonedMutexException means the last owner exited without
    /// releasing, yet this thread now owns the mutex, so it still counts as a lease. The Local\
    /// prefix scopes the name to the login session.
    /// </summary>
    public static InstanceLease TryLock(string role){
      Mutex mutex=new Mutex(false,@"Local\SU.Solution.DeskTop."+role);
      try{if(mutex.WaitOne(0))return new InstanceLease(mutex);}catch(AbandonedMutexException){return new InstanceLease(mutex);}
      mutex.Dispose();return null;
    }
    public sealed class InstanceLease:IDisposable{
      /// <summary>
      /// ReleaseMutex must run on the thread that acquired the mutex, which Main satisfies by
      /// disposing in the same using block.
      /// </summary>
      readonly Mutex mutex;public InstanceLease(Mutex mutex){this.mutex=mutex;}public void Dispose(){mutex.ReleaseMutex();mutex.Dispose();}
    }
    public static void WriteReport(string path,string text){
      // A null path means no --report was given, so nothing is written; an existing file is
      // overwritten.
      if(path==null)return;
      Directory.CreateDirectory(Path.GetDirectoryName(path));
      File.WriteAllText(path,text,Encoding.UTF8);
    }
    internal static string LogFilePath {
      get {
        // The machine name in the file name keeps machines that share one program folder from
        // writing to the same log.
        return Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
          "DeskTop-"+Environment.MachineName+".log");
      }
    }
    private static void Log(string directory,string text,string state="진행",string message=null){
      string file=LogFilePath;
      // 로그는 1MB까지 보관하고 이전 파일 하나만 남겨 무한 증가를 막습니다.
      if(File.Exists(file)&&new FileInfo(file).Length>1024L*1024L){
        string previous=file+".1";
        if(File.Exists(previous))File.Delete(previous);
        File.Move(file,previous);
      }
      // Without a message, the record carries UserDisplay.Summary of the full text.
      File.AppendAllText(file,UserDisplay.Record(DateTimeOffset.UtcNow,state,message??UserDisplay.Summary(text),text)+Environment.NewLine,Encoding.UTF8);
    }
    static void FocusSettings(){
      // The title must match the settings window exactly, for example "TorvaRix DeskTop · 1.1.6 ·
      // Build 7".
      IntPtr hwnd=FindWindow(null,"TorvaRix DeskTop · "+DisplayVersion);
      // Command 9 is the Win32 SW_RESTORE, which un-minimizes the window before it is brought to
      // the front.
      if(hwnd!=IntPtr.Zero){ShowWindow(hwnd,9);SetForegroundWindow(hwnd);}
    }
  }

}
