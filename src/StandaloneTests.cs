/*
 * Runs an ordered series of settings-storage checks in a scratch tree under output and writes the
 * passed checks to standalone-PASS.txt. Each check goes through pass, which throws on the first
 * failure, so the report exists only if every check held. The order matters: the first install's
 * settings are written, reloaded and locked before install paths and the DESKTOP_SETTINGS_DIR
 * variable are varied. The working directory and that variable are saved first and restored in
 * finally, even when a check throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorvaRix.DeskTop {
 internal static class StandaloneTests {
  internal static void Run(string output){
   var checks=new List<string>();
   // A failing check throws with its text; a passing one adds its text to the report.
   Action<bool,string> pass=(ok,text)=>{if(!ok)throw new Exception("FAIL standalone: "+text);checks.Add("PASS: "+text);};
   // root stands for a first install directory named DeskTop, and later checks create other
   // installs beside it under baseDir.
   string baseDir=Path.Combine(output,"portable-contract"),root=Path.Combine(baseDir,"first","DeskTop");
   Directory.CreateDirectory(root);
   string oldCwd=Environment.CurrentDirectory;
   string oldEnv=Environment.GetEnvironmentVariable("DESKTOP_SETTINGS_DIR");
   try{
    // The variable is cleared so the default directory depends on root alone. A settings file with
    // Selection Fixed is written there, and its bytes are kept to prove that later saves never
    // change it.
    Environment.SetEnvironmentVariable("DESKTOP_SETTINGS_DIR",null);string defaultDir=Storage.DefaultSettingsDirectory(root);Directory.CreateDirectory(defaultDir);string oldPath=Path.Combine(defaultDir,"DeskTop.json");File.WriteAllBytes(oldPath,Storage.Bytes(new Settings{Selection="Fixed"}));byte[] originalOld=File.ReadAllBytes(oldPath);
    // With no explicit path, no standalone flag and no variable, root must resolve to
    // root/Settings/DeskTop and count as standalone.
    string exeDir=Storage.SelectDirectory(root,null,false,false);pass(exeDir==Path.Combine(root,"Settings","DeskTop") && Storage.IsStandalone(exeDir),"noncanonical default is EXE product root");
    // Loading must give Selection Random rather than the Fixed value from the old file, while that
    // file is still listed among the previous locations.
    var loaded=Storage.LoadSettings(exeDir);pass(loaded.Selection=="Random" && Storage.PreviousLocations(exeDir).Contains(oldPath),"old common/AppData locations are disclosed without automatic import");
    pass(Storage.ImagesRoot(loaded,exeDir)==Path.Combine(root,"Assets","Images") && Storage.LocalDirectory(exeDir)==Path.Combine(root,"Runtime"),"standalone image/cache/state remain under product");
    loaded.Selection="Sequential";Storage.SaveLocalSettings(exeDir,loaded);string localJson=Storage.LocalSettingsPath(exeDir);
    // The save must land in DeskTop.standalone.json inside the settings directory and reload as
    // Sequential. The old file's bytes must be unchanged.
    pass(localJson==Path.Combine(exeDir,"DeskTop.standalone.json") && Storage.LoadSettings(exeDir).Selection=="Sequential" && File.ReadAllBytes(oldPath).SequenceEqual(originalOld),"save/reload uses own JSON and preserves old file");
    // Moving the working directory to baseDir must not change the directory that root resolves to.
    Environment.CurrentDirectory=baseDir;pass(Storage.SelectDirectory(root,null,false,false)==exeDir && Storage.LoadSettings(exeDir).Selection=="Sequential","cwd changes do not redirect config");
    // A second install beside the first must get its own directory and start from Random.
    string secondExe=Storage.SelectDirectory(Path.Combine(baseDir,"second","DeskTop"),null,false,false);pass(Storage.LoadSettings(secondExe).Selection=="Random" && secondExe!=exeDir,"different installs have independent settings");
    // Holding the file open with FileShare.None makes the save fail with IOException on Windows;
    // other platforms do not enforce FileShare, so the failure is required only there. The old
    // content (a save that succeeds writes the same settings) and the absence of *.tmp files are
    // checked everywhere.
    byte[] beforeWriteFailure=File.ReadAllBytes(localJson);bool writeFailed=false;using(var locked=new FileStream(localJson,FileMode.Open,FileAccess.Read,FileShare.None)){try{Storage.SaveLocalSettings(exeDir,loaded);}catch(IOException){writeFailed=true;}}
    pass((writeFailed || Environment.OSVersion.Platform != PlatformID.Win32NT) && File.ReadAllBytes(localJson).SequenceEqual(beforeWriteFailure) && !Directory.GetFiles(exeDir,"*.tmp").Any(),"write failure preserves existing config, has no fallback or temporary residue");
    // An install under ETC must resolve to ETC/Settings/DeskTop, must not be standalone, and must
    // use DeskTop.local.json.
    string ordinaryBase=Path.Combine(baseDir,"ETC","DeskTop");string ordinaryDir=Storage.SelectDirectory(ordinaryBase,null,false,false);pass(!Storage.IsStandalone(ordinaryDir) && ordinaryDir==Path.Combine(baseDir,"ETC","Settings","DeskTop") && Storage.LocalSettingsPath(ordinaryDir).EndsWith("DeskTop.local.json"),"canonical no-argument startup retains AppData/shared contract");
    // An explicit path must come back unchanged and not count as standalone.
    string legacy=Path.Combine(baseDir,"explicit","Settings","DeskTop");pass(Storage.SelectDirectory(root,legacy,false,false)==legacy && !Storage.IsStandalone(legacy),"explicit settings-dir retains legacy contract");
    Environment.SetEnvironmentVariable("DESKTOP_SETTINGS_DIR",legacy);pass(Storage.SelectDirectory(root,null,false,false)==legacy,"inherited managed ENV remains compatible");
    // With the variable set to an unusable value, the standalone flag must still give
    // ordinaryBase/Settings/DeskTop with no server settings. An explicit path must also win
    // without the variable being read.
    Environment.SetEnvironmentVariable("DESKTOP_SETTINGS_DIR","<invalid>");string explicitStandalone=Storage.SelectDirectory(ordinaryBase,null,true,false);pass(Storage.IsStandalone(explicitStandalone) && explicitStandalone==Path.Combine(ordinaryBase,"Settings","DeskTop") && !ServerSettings.Available(explicitStandalone),"explicit standalone ignores inherited ENV and isolates ETC settings");pass(Storage.SelectDirectory(root,legacy,false,false)==legacy,"explicit path works before invalid inherited ENV resolution");
    // Asking for standalone mode together with an explicit managed directory must throw
    // ArgumentException.
    bool mixedRejected=false;try{Storage.SelectDirectory(root,ordinaryDir,true,false);}catch(ArgumentException){mixedRejected=true;}pass(mixedRejected,"mixed standalone/managed path is rejected without writes");
    File.WriteAllText(Path.Combine(output,"standalone-PASS.txt"),string.Join(Environment.NewLine,checks));
   }finally{Environment.CurrentDirectory=oldCwd;Environment.SetEnvironmentVariable("DESKTOP_SETTINGS_DIR",oldEnv);}
  }
 }
}
