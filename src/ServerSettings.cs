/*
 * Builds a draft of desktop images plus a trimmed settings JSON, uploads it to a launcher child
 * process over line-delimited JSON on stdin/stdout, and tracks the result of the save request. An
 * injected exchange function can stand in for that process. Draft collects file entries with
 * SHA-256 hashes. SaveAsync opens a session, streams each image in chunks with stage-image
 * messages, and then sends one apply message carrying a fresh request id. QueryAsync asks for that
 * same id's status later. A single-slot semaphore keeps saves and queries from overlapping, and
 * PendingRequestId blocks any new save until a reply confirms the outcome.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Web.Script.Serialization;

namespace TorvaRix.DeskTop
{
    internal sealed class ServerSettings:IDisposable
    {
        /// <summary>
        /// Null whenever there is no session. EnsureSession replaces it and Disconnect disposes it.
        /// </summary>
        private Process process;
        /// <summary>
        /// One 4 MiB chunk becomes 5,592,408 base64 characters, well under the 33,554,432-character
        /// limit set here.
        /// </summary>
        private readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=32*1024*1024};
        /// <summary>
        /// Callers use WaitAsync(0), so a second concurrent save or query fails at once instead of
        /// queueing.
        /// </summary>
        private readonly SemaphoreSlim operation=new SemaphoreSlim(1,1);
        /// <summary>
        /// When set, every payload goes to this function and its returned string is parsed as the
        /// reply, so no process is ever started.
        /// </summary>
        private readonly Func<string,Task<string>> exchange;
        /// <summary>
        /// Invoked by Disconnect only in exchange mode and only if a session had been marked ready.
        /// </summary>
        private readonly Action closed;
        private bool disposed;
        /// <summary>
        /// Set just before apply is sent. It is cleared only by a saved or nochange reply, or by a
        /// confirmed not-accepted reply, so timeouts and unknown results keep it for QueryAsync.
        /// </summary>
        internal string PendingRequestId{get;private set;}
        /// <summary>
        /// UTC stamps: SubmittedAt at apply, QueriedAt reset by a save and set by a query,
        /// ResponseAt cleared before each exchange and set only once a reply is parsed.
        /// </summary>
        internal DateTimeOffset? SubmittedAt,QueriedAt,ResponseAt;
        internal sealed class SaveReply
        {
            internal string Status,Message,RequestId,Acceptance,Details;
            internal bool ConfirmedNotAccepted;
            internal object Servers;
            /// <summary>
            /// ExchangeReply downgrades an unverified "saved" to "unknown", so Saved is true only
            /// for verified saves or nochange.
            /// </summary>
            internal bool Saved{get{return Status=="saved"||Status=="nochange";}}
        }
        internal ServerSettings(){}
        internal ServerSettings(Func<string,Task<string>> fakeEditorSession,Action onClose=null)
        {exchange=fakeEditorSession;closed=onClose;}
        /// <summary>
        /// True only for a saved reply whose submitted bytes match the current bytes exactly; a
        /// null argument gives false.
        /// </summary>
        internal static bool ConfirmsDraft(SaveReply reply,byte[] submitted,byte[] current)
        {
            return reply!=null&&reply.Saved&&submitted!=null&&current!=null&&submitted.SequenceEqual(current);
        }
        internal bool SessionReady{get;private set;}
        /// <summary>
        /// Exceptions from Launcher on an unexpected folder layout become false here.
        /// </summary>
        internal static bool Available(string directory){try{return !Storage.IsStandalone(directory)&&File.Exists(Launcher(directory));}catch{return false;}}
        /// <summary>
        /// The directory must be DeskTop directly under Settings, and the launcher sits beside
        /// Settings; for example C:\Store\Settings\DeskTop resolves to C:\Store\ETCLauncher.exe.
        /// </summary>
        internal static string Launcher(string directory)
        {
            if(Storage.IsStandalone(directory))throw new IOException("독립 실행에서는 서버 저장을 사용하지 않습니다. 독립 설정은 제품 폴더에 저장합니다.");
            var utility=new DirectoryInfo(directory);
            if(utility.Name.Equals("DeskTop",StringComparison.OrdinalIgnoreCase)&&
               (utility.Parent?.Name.Equals("Settings",StringComparison.OrdinalIgnoreCase)??false))
                return Path.Combine(utility.Parent.Parent.FullName,"ETCLauncher.exe");
            throw new IOException("ETC 매장 설정 경로를 확인하세요. 로컬 설정은 계속 사용할 수 있습니다.");
        }
        /// <summary>
        /// Image entries come first, each with empty contentBase64 and a sourcePath, and the
        /// settings JSON comes last with inline content. Exclusions are matched on full paths
        /// resolved against directory.
        /// </summary>
        internal static List<Dictionary<string,object>> Draft(Settings settings,string directory)
        {
            var root=Storage.ImagesRoot(settings,directory);
            var excluded=new HashSet<string>(settings.ExcludedImages.Select(p=>Path.GetFullPath(Path.IsPathRooted(p)?p:Path.Combine(directory,p))),StringComparer.OrdinalIgnoreCase);
            // The clone points at "Images" with an empty exclusion list, which the loop below
            // refills with server-relative paths such as Images/Default/a.png.
            var slim=Storage.Clone(settings);slim.ImageRoot="Images";slim.ExcludedImages=new List<string>();slim.Validate();
            var result=new List<Dictionary<string,object>>();
            // Used only for the settings JSON. Images stop at 9,999, so 9,999 images plus this
            // entry reach exactly 10,000 without throwing.
            Action<string,byte[]> add=(path,bytes)=>{
                if(result.Count>=10000)throw new IOException("한 설정 모음은 이미지 9,999장 이하로 구성하세요.");
                using(var hash=SHA256.Create())result.Add(new Dictionary<string,object>{{"path",path},{"contentBase64",Convert.ToBase64String(bytes)},{"sha256",BitConverter.ToString(hash.ComputeHash(bytes)).Replace("-","")}});
            };
            if(!Directory.Exists(root))throw new DirectoryNotFoundException("서버에 보낼 이미지 폴더가 없습니다.");
            // Reparse points such as symlinks and junctions are refused at every level: root,
            // folders and files.
            if((File.GetAttributes(root)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 이미지 폴더는 서버에 보낼 수 없습니다.");
            // ResolutionFolders is lazy, so its layout errors surface during this foreach.
            var folders=ResolutionFolders(root);
            foreach(var folder in folders)
            {
                string group=Relative(root,folder);
                foreach(var file in Directory.EnumerateFiles(folder).Where(Images.Supported))
                {
                    if((File.GetAttributes(file)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 이미지 파일은 서버에 보낼 수 없습니다.");
                    // Excluded files are skipped before the size and format checks, so they are
                    // never validated.
                    if(excluded.Contains(Path.GetFullPath(file))){slim.ExcludedImages.Add("Images/"+group+"/"+Path.GetFileName(file));continue;}
                    if(new FileInfo(file).Length>64*1024*1024L)throw new IOException("이미지 한 장은 64MB 이하로 준비하세요.");
                    Images.Validate(file,false);
                    // Checked before adding, so the 10,000th image throws.
                    if(result.Count>=9999)throw new IOException("한 설정 모음은 이미지 9,999장 이하로 구성하세요.");
                    // The hash is streamed from disk. Content stays empty because StageFiles sends
                    // the bytes in chunks, and StageFiles strips sourcePath before anything is
                    // transmitted.
                    using(var stream=File.OpenRead(file))using(var hash=SHA256.Create())result.Add(new Dictionary<string,object>{
                        {"path","DeskTop/Images/"+group+"/"+Path.GetFileName(file)},{"contentBase64",""},
                        {"sha256",BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","")},
                        {"assetSize",stream.Length},{"sourcePath",file}});
                }
            }
            // Loose images in the root are rejected only after all folders have been walked.
            if(Directory.EnumerateFiles(root).Any(Images.Supported))throw new IOException("이미지는 1920x1080 또는 Default 같은 해상도 폴더 아래에 넣으세요.");
            if(result.Count==0)throw new IOException("서버에 보낼 사용 이미지가 없습니다.");
            // This entry has no assetSize, so StageFiles skips it and it travels inline inside the
            // apply payload.
            add("DeskTop/DeskTop.json",Storage.Bytes<Settings>(slim));
            return result;
        }
        /// <summary>
        /// Three layouts are accepted: root/&lt;group&gt;, root/Game/&lt;group&gt; and
        /// root/Seasons/&lt;Spring|Summer|Autumn|Winter&gt;/&lt;group&gt;. Any other folder is
        /// tolerated only if it holds no supported images and no subfolders.
        /// </summary>
        private static IEnumerable<string> ResolutionFolders(string root)
        {
            foreach(var direct in Directory.EnumerateDirectories(root))
            {
                if((File.GetAttributes(direct)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 이미지 폴더는 서버에 보낼 수 없습니다.");
                var name=Path.GetFileName(direct);
                if(Images.ValidGroup(name))
                {
                    // Every yielded folder must be a leaf, so images sit directly under a
                    // resolution folder.
                    if(Directory.EnumerateDirectories(direct).Any())throw new IOException("이미지는 해상도 폴더 바로 아래에 넣으세요: "+name);
                    yield return direct;
                    continue;
                }
                if(name.Equals("Game",StringComparison.OrdinalIgnoreCase))
                {
                    foreach(var folder in ResolutionChildren(direct,"게임")) yield return folder;
                    continue;
                }
                if(name.Equals("Seasons",StringComparison.OrdinalIgnoreCase))
                {
                    foreach(var season in Directory.EnumerateDirectories(direct))
                    {
                        if((File.GetAttributes(season)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 이미지 폴더는 서버에 보낼 수 없습니다.");
                        if(!new[]{"Spring","Summer","Autumn","Winter"}.Contains(Path.GetFileName(season),StringComparer.OrdinalIgnoreCase))
                            throw new IOException("계절 폴더 이름을 확인하세요: "+Path.GetFileName(season));
                        foreach(var folder in ResolutionChildren(season,"계절")) yield return folder;
                    }
                    continue;
                }
                if(Directory.EnumerateFiles(direct).Any(Images.Supported)||Directory.EnumerateDirectories(direct).Any())
                    throw new IOException("테마 또는 해상도 폴더 이름을 확인하세요: "+name);
            }
        }
        /// <summary>
        /// Every child of parent must be a valid group and a leaf; label only changes the error
        /// text.
        /// </summary>
        private static IEnumerable<string> ResolutionChildren(string parent,string label)
        {
            foreach(var folder in Directory.EnumerateDirectories(parent))
            {
                if((File.GetAttributes(folder)&FileAttributes.ReparsePoint)!=0)throw new IOException("연결된 이미지 폴더는 서버에 보낼 수 없습니다.");
                var name=Path.GetFileName(folder);if(!Images.ValidGroup(name))throw new IOException(label+" 해상도 폴더 이름을 확인하세요: "+name);
                if(Directory.EnumerateDirectories(folder).Any())throw new IOException("이미지는 해상도 폴더 바로 아래에 넣으세요: "+name);
                yield return folder;
            }
        }
        /// <summary>
        /// The trailing separator stops C:\a\Images from matching C:\a\Images2. For example,
        /// C:\a\Images\Game\Default gives "Game/Default".
        /// </summary>
        private static string Relative(string root,string path)
        {
            var baseFull=Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;
            var full=Path.GetFullPath(path);
            if(!full.StartsWith(baseFull,StringComparison.OrdinalIgnoreCase))throw new IOException("이미지 폴더 범위를 벗어났습니다.");
            return full.Substring(baseFull.Length).Replace('\\','/');
        }
        /// <summary>
        /// Reads exactly one stdout line. A null line means the process closed stdout, which is
        /// reported through ConnectionEnded.
        /// </summary>
        private async Task<Dictionary<string,object>> Reply(int milliseconds)
        {
            var read=process.StandardOutput.ReadLineAsync();
            if(await Task.WhenAny(read,Task.Delay(milliseconds))!=read)throw new TimeoutException("서버 작업 응답 대기시간이 초과되었습니다.");
            var line=await read;
            if(line==null)throw ConnectionEnded();
            return json.Deserialize<Dictionary<string,object>>(line);
        }
        /// <summary>
        /// Reports the exit code only when the process has exited, and points at the log beside the
        /// launcher.
        /// </summary>
        private IOException ConnectionEnded(Exception inner=null)
        {
            string exit="확인 불가";
            try{if(process!=null&&process.HasExited)exit=process.ExitCode.ToString();}catch{}
            var log=process==null?"ETCLauncher.log":Path.Combine(Path.GetDirectoryName(process.StartInfo.FileName),"ETCLauncher.log");
            return new IOException("ETCLauncher 관리 연결이 종료되었습니다. 종료 코드: "+exit+" · ETC 코어 2.5.2 이상인지 확인하세요. 로그: "+log,inner);
        }
        /// <summary>
        /// Steps run in order: lock, disposed check, pending check, session, staging, then id and
        /// apply. A staging failure disconnects before any id is assigned, so saving can simply be
        /// retried.
        /// </summary>
        internal async Task<SaveReply> SaveAsync(string directory,List<Dictionary<string,object>> files,Action<string> progress=null,Action<int?> percent=null)
        {
            if(!await operation.WaitAsync(0))throw new InvalidOperationException("저장 또는 상태 조회가 진행 중입니다.");
            try
            {
                if(disposed)throw new ObjectDisposedException(nameof(ServerSettings));
                if(PendingRequestId!=null)throw new InvalidOperationException("기존 저장 요청 결과를 먼저 조회하세요. 새 저장 요청을 보내지 않았습니다.");
                await EnsureSession(directory);List<Dictionary<string,object>> transferFiles;
                try{transferFiles=await StageFiles(files,progress,percent);}
                catch{Disconnect();throw;}
                string requestId=Guid.NewGuid().ToString("N");
                string payload=json.Serialize(new{action="apply",files=transferFiles,mirrorImages=true,requestId=requestId});
                // The id is stored before sending, so a failed exchange still leaves it for
                // QueryAsync.
                PendingRequestId=requestId;SubmittedAt=DateTimeOffset.UtcNow;QueriedAt=null;
                return await ExchangeReply(payload);
            }
            finally{operation.Release();}
        }
        /// <summary>
        /// Re-asks the outcome of the same pending id and may start a fresh session if the previous
        /// one was dropped.
        /// </summary>
        internal async Task<SaveReply> QueryAsync(string directory)
        {
            if(!await operation.WaitAsync(0))throw new InvalidOperationException("저장 또는 상태 조회가 진행 중입니다.");
            try
            {
                if(disposed)throw new ObjectDisposedException(nameof(ServerSettings));
                if(PendingRequestId==null)throw new InvalidOperationException("조회할 저장 요청번호가 없습니다.");
                await EnsureSession(directory);
                QueriedAt=DateTimeOffset.UtcNow;
                return await ExchangeReply(json.Serialize(new{action="apply-status",requestId=PendingRequestId}));
            }
            finally{operation.Release();}
        }
        /// <summary>
        /// In exchange mode this only flags readiness. Otherwise a new process is started when none
        /// is ready or the current one has exited.
        /// </summary>
        private async Task EnsureSession(string directory)
        {
            if(exchange!=null){SessionReady=true;return;}
            if(!SessionReady||process==null||process.HasExited)
            {
                // Clears any stale process before launching a new one.
                Disconnect();
                string launcher=Launcher(directory);
                if(!File.Exists(launcher))throw new FileNotFoundException("서버 저장에는 ETCLauncher가 필요합니다.");
                if(Version.Parse(FileVersionInfo.GetVersionInfo(launcher).FileVersion)<new Version(2,4,9,0))throw new IOException("DeskTop 이미지 미러 동기화는 Launcher 2.4.9 이상이 필요합니다.");
                var info=new ProcessStartInfo(launcher,"--editor-session --utility DeskTop")
                {UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,
                 StandardOutputEncoding=new UTF8Encoding(false),WorkingDirectory=Path.GetDirectoryName(launcher)};
                process=Process.Start(info);
                try
                {
                    // The first line must report status "ready" within 15 seconds; otherwise its
                    // message becomes the exception text.
                    var ready=await Reply(15000);if(Value(ready,"status")!="ready")throw new IOException(Value(ready,"message"));
                    SessionReady=true;
                }
                catch{Disconnect();throw;}
            }
        }
        /// <summary>
        /// transferFiles keeps the same order as files, so index i matches. Each image is first
        /// probed with no data; the returned offset lets an upload resume, and 4 MiB chunks follow
        /// from there. For a 10 MiB file probed at 0, the offsets go to 4,194,304, then 8,388,608,
        /// then 10,485,760.
        /// </summary>
        private async Task<List<Dictionary<string,object>>> StageFiles(List<Dictionary<string,object>> files,Action<string> progress,Action<int?> percent)
        {
            var transferFiles=files.Select(f=>f.Where(pair=>pair.Key!="sourcePath").ToDictionary(pair=>pair.Key,pair=>pair.Value)).ToList();
            long total=files.Where(f=>f.ContainsKey("assetSize")).Sum(f=>Convert.ToInt64(f["assetSize"]));long done=0;int imageNumber=0,imageCount=files.Count(f=>f.ContainsKey("assetSize"));
            Action<Dictionary<string,object>,long> stage=(current,offset)=>
            {
                // Multiplying before dividing keeps the precision, and a zero total yields 0
                // instead of dividing by zero.
                int local=total==0?0:(int)(((done+offset)*100)/total);
                if(percent!=null)percent(local);
                if(progress!=null)progress("로컬 전송 준비 "+imageNumber+"/"+imageCount+"개 · "+((done+offset)/1024.0/1024.0).ToString("N1")+"/"+(total/1024.0/1024.0).ToString("N1")+" MB ("+local+"%)"+Environment.NewLine+current["path"]+" · 서버 업로드는 다음 단계");
            };
            for(int i=0;i<files.Count;i++)
            {
                var entry=files[i];Dictionary<string,object> info;
                if(entry.ContainsKey("assetSize"))
                {
                    info=transferFiles[i];imageNumber++;
                    stage(entry,0);
                    long at=await ExchangeStage(info,0,null,60000),size=Convert.ToInt64(entry["assetSize"]);
                    using(var input=File.OpenRead((string)entry["sourcePath"]))
                    {
                        stage(entry,at);
                        while(at<size)
                        {
                            input.Position=at;var data=new byte[(int)Math.Min(4194304,size-at)];
                            // A short read means the file shrank after Draft hashed it.
                            if(input.Read(data,0,data.Length)!=data.Length)throw new IOException("이미지 파일이 변경되었습니다. 다시 저장하세요.");
                            long next=await ExchangeStage(info,at,data,60000);
                            // The launcher must confirm exactly the bytes just sent.
                            if(next!=at+data.Length)throw new IOException("이미지 전송 위치 오류");
                            at=next;stage(entry,at);
                        }
                    }
                    done+=size;
                }
            }
            // Null signals that percentage progress has ended.
            if(percent!=null)percent(null);
            if(progress!=null)progress("로컬 이미지 준비 완료 · 열린 매장 관리 창에서 서버 전송 진행률과 서버별 저장 결과를 확인하세요.");
            return transferFiles;
        }
        /// <summary>
        /// A null data value is the resume probe. Any status other than "staged" throws with the
        /// launcher's message.
        /// </summary>
        private async Task<long> ExchangeStage(Dictionary<string,object> info,long offset,byte[] data,int timeout)
        {
            var answer=await ExchangeRaw(json.Serialize(new{action="stage-image",image=new{file=info,offset=offset,data=data==null?null:Convert.ToBase64String(data)}}),timeout);
            if((string)answer["status"]!="staged")throw new IOException((string)answer["message"]);
            return Convert.ToInt64(answer["imageOffset"]);
        }
        /// <summary>
        /// Unlike ExchangeReply, this lets exceptions propagate to StageFiles' caller.
        /// </summary>
        private async Task<Dictionary<string,object>> ExchangeRaw(string payload,int timeout)
        {
            if(exchange!=null)return json.Deserialize<Dictionary<string,object>>(await exchange(payload));
            await WriteUtf8LineAsync(payload);return await Reply(timeout);
        }
        /// <summary>
        /// Waits up to 1,800,000 ms, which is 30 minutes. Any exception disconnects and returns
        /// "unknown" while keeping the pending id.
        /// </summary>
        private async Task<SaveReply> ExchangeReply(string payload)
        {
            ResponseAt=null;
            try
            {
                Dictionary<string,object> answer;
                if(exchange!=null)answer=json.Deserialize<Dictionary<string,object>>(await exchange(payload));
                else
                {
                    await WriteUtf8LineAsync(payload);
                    answer=await Reply(1800000);
                }
                ResponseAt=DateTimeOffset.UtcNow;
                string status=Value(answer,"status"),id=Value(answer,"requestId");
                var reply=new SaveReply{Status=status,Message=Value(answer,"message"),RequestId=PendingRequestId,Acceptance=Value(answer,"acceptance")};
                answer.TryGetValue("servers",out reply.Servers);
                // A missing id in the answer also counts as a mismatch.
                if(id!=PendingRequestId){reply.Status="unknown";reply.Message="응답 요청번호가 원래 저장 요청과 다릅니다. 완료로 처리하지 않았습니다.";}
                // "saved" must come with a non-empty servers list in which every entry has success
                // set to boolean true.
                if(reply.Status=="saved"&&(!answer.TryGetValue("servers",out var details)||!(details is IEnumerable entries)||!AllSaved(entries)))
                {reply.Status="unknown";reply.Message="서버별 저장 성공을 확인하지 못했습니다. 원 요청번호를 유지합니다.";}
                reply.Details=FormatDetails(answer);
                if(reply.Status=="nochange")reply.Details="변경 없음 확인 · 새 서버 전송/동기화 작업 없음";
                // Requires a matching id, acceptance "not-accepted", a failed or cancelled status,
                // and servers either absent or an empty list.
                reply.ConfirmedNotAccepted=id==PendingRequestId&&reply.Acceptance=="not-accepted"&&(reply.Status=="failed"||reply.Status=="cancelled")&&(!answer.ContainsKey("servers")||reply.Servers is IList list&&list.Count==0);
                if(reply.ConfirmedNotAccepted)reply.Details="서버 저장 요청 미접수 확인 · 초안 유지 · 다시 저장할 수 있습니다.";
                // Clearing the id here is what permits the next SaveAsync.
                if(reply.Saved||reply.ConfirmedNotAccepted)PendingRequestId=null;
                return reply;
            }
            catch(Exception exception)
            {
                Disconnect();
                return new SaveReply{Status="unknown",Message="저장 결과 미확인: "+exception.Message,RequestId=PendingRequestId,Details="원 요청번호를 보존했습니다. 새 apply 없이 상태를 조회하세요."};
            }
        }
        internal static string Value(Dictionary<string,object> value,string name)
        {
            // A missing key gives "", and so does a null value through Convert.ToString.
            object output;return value.TryGetValue(name,out output)?Convert.ToString(output):"";
        }
        private static bool AllSaved(IEnumerable entries)
        {
            int count=0;
            foreach(var entry in entries)
            {
                // Success must be a boxed bool equal to true; a string "true" fails.
                if(!(entry is Dictionary<string,object> value)||!value.TryGetValue("success",out var success)||!(success is bool)||!(bool)success)return false;count++;
            }
            // An empty list does not count as saved.
            return count>0;
        }
        private static string FormatDetails(Dictionary<string,object> answer)
        {
            if(!answer.TryGetValue("servers",out var raw)||!(raw is IEnumerable list))return "서버별 상세 응답 없음";
            var lines=new List<string>();
            // Items that are not dictionaries are skipped silently.
            foreach(var item in list)if(item is Dictionary<string,object> value)lines.Add(Value(value,"server")+" · Success="+Value(value,"success")+" · "+Value(value,"message")+" · 연결 주소="+Value(value,"connectedAddress"));
            return string.Join(Environment.NewLine,lines);
        }
        private async Task WriteUtf8LineAsync(string value)
        {
            // Bytes are written to the base stream as BOM-less UTF-8 ending in LF, then flushed so
            // the launcher sees a complete line.
            var bytes=new UTF8Encoding(false).GetBytes(value+"\n");
            await process.StandardInput.BaseStream.WriteAsync(bytes,0,bytes.Length);
            await process.StandardInput.BaseStream.FlushAsync();
        }
        private void Disconnect()
        {
            // The callback fires before SessionReady is cleared, since that flag is its condition.
            if(SessionReady&&exchange!=null)closed?.Invoke();
            SessionReady=false;
            if(process==null)return;
            // Asks the launcher to close and then closes stdin. Errors are ignored because the
            // process may already be gone.
            try{if(!process.HasExited){byte[] bytes=Encoding.UTF8.GetBytes("{\"action\":\"close\"}\n");
                process.StandardInput.BaseStream.Write(bytes,0,bytes.Length);process.StandardInput.BaseStream.Flush();process.StandardInput.Close();}}
            catch{}
            process.Dispose();
            process=null;
        }
        /// <summary>
        /// The flag is set first so later save or query calls throw ObjectDisposedException;
        /// PendingRequestId is left as it is.
        /// </summary>
        public void Dispose(){disposed=true;Disconnect();}
    }
}
