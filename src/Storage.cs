/*
 * Persists settings as JSON and decides where settings, images and per-user runtime files live.
 * Read first checks raw field types with JavaScriptSerializer and then deserializes with
 * DataContractJsonSerializer; Write goes through a temporary file and a replace. SelectDirectory
 * chooses a managed or standalone layout and records standalone product roots in a process-wide
 * map. IsStandalone, LocalDirectory, LocalSettingsPath, LoadSettings and PreviousLocations all
 * consult that map, so SelectDirectory has to run first. LoadSettings prefers the local JSON, then
 * a standalone default, then the shared DeskTop.json with an image-folder search.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace TorvaRix.DeskTop {
  public static class Storage {
    /// <summary>
    /// Maps a normalized settings directory (full path, no trailing separator, case-insensitive) to
    /// its product root; only standalone directories appear here.
    /// </summary>
    private static readonly ConcurrentDictionary<string,string> productRoots=new ConcurrentDictionary<string,string>(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string,object> JsonObject(object value){
      Dictionary<string,object> map=value as Dictionary<string,object>;
      // A top-level JSON array or scalar is rejected here before any field check.
      if(map==null) throw new InvalidDataException("설정 객체 형식을 확인하세요. 원본은 변경하지 않습니다.");
      return map;
    }
    /// <summary>
    /// Each list is space-separated field names; absent fields pass. Strings, lists and maps may be
    /// null, but numbers and flags may not, since null is neither int nor bool, and a number the
    /// parser does not return as int fails.
    /// </summary>
    private static void JsonFields(Dictionary<string,object> map,string strings,string numbers,string flags,string lists,string maps=""){
      foreach(string n in strings.Split(' ').Where(x=>x.Length>0)){object v;if(map.TryGetValue(n,out v)&&v!=null&&!(v is string))throw new InvalidDataException(n+"은 문자열이어야 합니다.");}
      foreach(string n in numbers.Split(' ').Where(x=>x.Length>0)){object v;if(map.TryGetValue(n,out v)&&!(v is int))throw new InvalidDataException(n+"은 정수여야 합니다.");}
      foreach(string n in flags.Split(' ').Where(x=>x.Length>0)){object v;if(map.TryGetValue(n,out v)&&!(v is bool))throw new InvalidDataException(n+"은 true/false여야 합니다.");}
      foreach(string n in lists.Split(' ').Where(x=>x.Length>0)){object v;if(map.TryGetValue(n,out v)&&v!=null&&!(v is IList))throw new InvalidDataException(n+"은 목록이어야 합니다.");}
      foreach(string n in maps.Split(' ').Where(x=>x.Length>0)){object v;if(map.TryGetValue(n,out v)&&v!=null&&!(v is Dictionary<string,object>))throw new InvalidDataException(n+"은 객체여야 합니다.");}
    }
    private static void CheckJson(string text,Type type){
      // JSON 원문을 한 번만 해석하고 필드 형식을 한꺼번에 확인합니다.
      Dictionary<string,object> map=JsonObject(new JavaScriptSerializer{MaxJsonLength=64*1024*1024}.DeserializeObject(text));
      // Types other than Settings and SeatState only get the top-level object check.
      if(type==typeof(Settings))JsonFields(map,"ImageRoot Selection Fallback Position Theme Season","Version","PrimaryOnly","ExcludedImages","FixedImages");
      if(type==typeof(SeatState))JsonFields(map,"","","","","Monitors");
    }
    /// <summary>
    /// Simple dictionary format reads and writes dictionaries as plain JSON objects rather than
    /// key/value arrays.
    /// </summary>
    private static DataContractJsonSerializer Serializer(Type t){return new DataContractJsonSerializer(t,new DataContractJsonSerializerSettings{UseSimpleDictionaryFormat=true});}
    public static T Read<T>(string path){
      // Checking before deserializing turns type mismatches into the field-specific messages
      // above; the file on disk is only read.
      string text=File.ReadAllText(path);CheckJson(text,typeof(T));
      using(MemoryStream m=new MemoryStream(Encoding.UTF8.GetBytes(text))) return (T)Serializer(typeof(T)).ReadObject(m);
    }
    public static byte[] Bytes<T>(T value){
      using(MemoryStream m=new MemoryStream()){Serializer(typeof(T)).WriteObject(m,value);return m.ToArray();}
    }
    /// <summary>
    /// The serialize/deserialize round trip gives a deep copy that holds only serialized data
    /// members.
    /// </summary>
    public static Settings Clone(Settings value){using(MemoryStream m=new MemoryStream(Bytes(value))) return (Settings)Serializer(typeof(Settings)).ReadObject(m);}
    public static void Write<T>(string path,T data){
      Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
      // The GUID-named temporary sits beside the target so Replace or Move stays on one volume,
      // and CreateNew fails rather than reuse an existing file.
      string temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
      try{
        // Flush(true) pushes the data to disk before the temporary takes the target's place.
        using(FileStream f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){Serializer(typeof(T)).WriteObject(f,data);f.Flush(true);}
        // If Replace or Move throws, the finally block deletes the leftover temporary and the
        // target keeps its old content.
        if(File.Exists(path))File.Replace(temporary,path,null);else File.Move(temporary,path);
      }finally{if(File.Exists(temporary))File.Delete(temporary);}
    }
    public static string Hash(string value){
      // Keeps the first 20 uppercase hex digits (80 bits) of the SHA-256 of the UTF-8 text.
      using(SHA256 hash=SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-","").Substring(0,20);
    }
    public static string DefaultSettingsDirectory(string executableDirectory){
      string overridden=Environment.GetEnvironmentVariable("DESKTOP_SETTINGS_DIR");
      if(!string.IsNullOrWhiteSpace(overridden))return Path.GetFullPath(overridden);
      DirectoryInfo executable=new DirectoryInfo(executableDirectory);
      // An executable folder named DeskTop puts settings beside it, e.g. C:\Tools\DeskTop gives
      // C:\Tools\Settings\DeskTop; any other folder nests Settings\DeskTop inside itself.
      if(executable.Name.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)&&executable.Parent!=null)
        return Path.Combine(executable.Parent.FullName,"Settings","DeskTop");
      return Path.Combine(executable.FullName,"Settings","DeskTop");
    }
    public static string ImagesRoot(Settings cfg,string settingsDirectory){
      // A relative ImageRoot resolves against the settings directory, e.g. "../../Assets/Images"
      // from X\Settings\DeskTop becomes X\Assets\Images.
      return Path.GetFullPath(Path.IsPathRooted(cfg.ImageRoot)?cfg.ImageRoot:Path.Combine(settingsDirectory,cfg.ImageRoot));
    }
    public static string ThemeImagesRoot(Settings cfg,string settingsDirectory){
      string root=ImagesRoot(cfg,settingsDirectory);
      if(cfg.Theme=="Game")return Path.Combine(root,"Game");
      // Season themes add Seasons\<Season> to the image root.
      if(cfg.Theme=="Season")return Path.Combine(root,"Seasons",cfg.Season);
      return root;
    }
    public static string LocalDirectory(string settingsDirectory){
      // Standalone layouts keep runtime files under the product root; managed ones use a per-user
      // folder under LocalApplicationData.
      if(IsStandalone(settingsDirectory))return Path.Combine(ProductRoot(settingsDirectory),"Runtime");
      return LegacyLocalDirectory(settingsDirectory);
    }
    private static string LegacyLocalDirectory(string directory){
      // 설정 경로의 해시로 사용자별 캐시를 안정적으로 구분합니다.
      return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TorvaRix","DeskTop",Hash(Path.GetFullPath(directory).ToUpperInvariant()));
    }
    public static string LocalSettingsPath(string directory){
      // Standalone local settings live in the settings directory itself, not in the runtime
      // folder.
      if(IsStandalone(directory))return Path.Combine(directory,"DeskTop.standalone.json");
      return Path.Combine(LocalDirectory(directory),"DeskTop.local.json");
    }
    public static void SaveLocalSettings(string directory,Settings settings){
      // Validate throws before Write, so settings that fail it are never saved.
      settings.Validate();Write(LocalSettingsPath(directory),settings);
    }
    /// <summary>공용 설정으로 돌아갈 때 공용 JSON을 확인한 다음 현재 자리 JSON을 보관합니다.</summary>
    internal static Settings UseSharedSettings(string directory){
      if(IsStandalone(directory))throw new InvalidOperationException("독립 실행에서는 공용 설정 전환을 사용하지 않습니다.");
      return ReadSharedThenBackup(Path.Combine(directory,"DeskTop.json"),LocalSettingsPath(directory));
    }
    internal static Settings ReadSharedThenBackup(string common,string local){
      if(!File.Exists(common))throw new FileNotFoundException("공용 설정 파일이 없습니다. 현재 자리 설정은 유지했습니다.",common);
      // The shared file is read and validated before the local file is touched, so a missing or
      // bad shared file leaves local settings in place.
      Settings cfg=Read<Settings>(common);cfg.Validate();
      // Renaming the local file to a unique .bak makes the next LoadSettings fall through to the
      // shared DeskTop.json.
      if(File.Exists(local))File.Move(local,local+".shared-switch-"+Guid.NewGuid().ToString("N")+".bak");
      return cfg;
    }
    public static Settings LoadSettings(string directory){
      string localPath=LocalSettingsPath(directory);
      // A local settings file wins over every other source.
      if(File.Exists(localPath)){Settings local=Read<Settings>(localPath);local.Validate();return local;}
      // Without a local file, standalone runs default to images two levels above the settings
      // directory.
      if(IsStandalone(directory))return new Settings{ImageRoot="../../Assets/Images"};
      string path=Path.Combine(directory,"DeskTop.json");
      // 저장한 이미지 주소가 없으면 운영 경로의 이미지 폴더를 자동으로 찾습니다.
      bool explicitSettings=File.Exists(path);
      Settings cfg=explicitSettings?Read<Settings>(path):new Settings();
      // The search runs only when there is no shared file and the default image root is missing;
      // an explicit DeskTop.json is used as written.
      if(!explicitSettings&&!Directory.Exists(ImagesRoot(cfg,directory))){
        DirectoryInfo current=new DirectoryInfo(directory);
        if(current.Name.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)
          &&current.Parent?.Name.Equals("Settings",StringComparison.OrdinalIgnoreCase)==true){
          DirectoryInfo parent=current.Parent.Parent;
          if(parent!=null){
            // E.g. D:\Ops\Settings\DeskTop probes D:\Ops\Images, while D:\ETC\Settings\DeskTop
            // probes D:\ETC\DeskTop\Images; a missing candidate keeps the default.
            string candidate=parent.Name.Equals("ETC",StringComparison.OrdinalIgnoreCase)
              ?Path.Combine(parent.FullName,"DeskTop","Images")
              :Path.Combine(parent.FullName,"Images");
            if(Directory.Exists(candidate))cfg.ImageRoot=candidate;
          }
        }
      }
      cfg.Validate();return cfg;
    }
    private static string Key(string path){return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar,Path.AltDirectorySeparatorChar);}
    /// <summary>
    /// Null means not standalone.
    /// </summary>
    public static bool IsStandalone(string directory){return directory!=null&&productRoots.ContainsKey(Key(directory));}
    /// <summary>
    /// Throws KeyNotFoundException for unregistered directories, so callers test IsStandalone
    /// first.
    /// </summary>
    private static string ProductRoot(string directory){return productRoots[Key(directory)];}
    internal static string SelectDirectory(string executableDirectory,string explicitDirectory,bool standalone,bool managed){
      if(standalone&&(managed||explicitDirectory!=null))throw new ArgumentException("--standalone은 --managed 또는 --settings-dir과 함께 사용할 수 없습니다. 관리 경로는 변경하지 않았습니다.");
      DirectoryInfo executable=new DirectoryInfo(Path.GetFullPath(executableDirectory));
      // An executable folder named ETC, or DeskTop inside ETC, counts as a managed installation.
      bool managedRoot=executable.Name.Equals("ETC",StringComparison.OrdinalIgnoreCase)
        ||(executable.Name.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)
          &&executable.Parent?.Name.Equals("ETC",StringComparison.OrdinalIgnoreCase)==true);
      // --standalone overrides the managed root and DESKTOP_SETTINGS_DIR; otherwise any of those
      // conditions, an explicit directory or --managed picks a managed directory and drops any
      // standalone registration for it.
      if(!standalone&&(explicitDirectory!=null||managed||managedRoot||!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("DESKTOP_SETTINGS_DIR")))){
        string value=explicitDirectory==null?DefaultSettingsDirectory(executable.FullName):Path.GetFullPath(explicitDirectory);
        string removedRoot;productRoots.TryRemove(Key(value),out removedRoot);return value;
      }
      string portableDefault=Path.Combine(executable.FullName,"Settings","DeskTop");
      // Registering the portable directory is what makes later IsStandalone and ProductRoot calls
      // succeed for it.
      productRoots[Key(portableDefault)]=executable.FullName;
      return portableDefault;
    }
    internal static string PreviousLocations(string directory){
      // Managed layouts report only the shared DeskTop.json path.
      if(!IsStandalone(directory))return Path.Combine(directory,"DeskTop.json");
      DirectoryInfo standalone=new DirectoryInfo(ProductRoot(directory));
      // Rebuilds the shared directory with DefaultSettingsDirectory's folder rule, ignoring the
      // environment variable.
      string shared=standalone.Name.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)&&standalone.Parent!=null
        ?Path.Combine(standalone.Parent.FullName,"Settings","DeskTop")
        :Path.Combine(standalone.FullName,"Settings","DeskTop");
      // Produces five newline-separated paths: legacy local JSON, shared JSON, shared images,
      // product images and the legacy cache folder.
      string result=Path.Combine(LegacyLocalDirectory(shared),"DeskTop.local.json")+Environment.NewLine+
        Path.Combine(shared,"DeskTop.json")+Environment.NewLine+
        Path.Combine(shared,"Images")+Environment.NewLine+
        Path.Combine(standalone.FullName,"Images")+Environment.NewLine+
        Path.Combine(LegacyLocalDirectory(shared),"Cache");
      string overridden=Environment.GetEnvironmentVariable("DESKTOP_SETTINGS_DIR");
      // A set DESKTOP_SETTINGS_DIR is appended as a sixth line, marked as unused in standalone
      // runs.
      return result+(string.IsNullOrWhiteSpace(overridden)?
        "":Environment.NewLine+"DESKTOP_SETTINGS_DIR (독립 실행에서 미사용): "+overridden);
    }
  }
}
