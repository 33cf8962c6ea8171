// Stand-in for the ETC launcher (ETCLauncher.exe) and one store server behind it. The store
// server is the folder Server/ beside this program. --editor-session answers one JSON request per
// line on standard input with one JSON reply per line on standard output (UTF-8, no BOM);
// --console prints the server folder's files in place of the management console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ETCLauncher
{
    internal static class Program
    {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        private static readonly string Server = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Server");
        private static int Main(string[] args)
        {
            if (args.Contains("--console"))
            {
                Console.WriteLine("매장 서버 폴더: " + Server);
                if (Directory.Exists(Server)) foreach (string file in Directory.EnumerateFiles(Server, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal)) Console.WriteLine(file.Substring(Server.Length + 1).Replace('\\', '/') + " · " + new FileInfo(file).Length + " bytes");
                return 0;
            }
            if (!args.Contains("--editor-session")) { Console.Error.WriteLine("사용법: ETCLauncher.exe --editor-session --utility DeskTop | --console"); return 2; }
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            output.WriteLine(Json.Serialize(new { status = "ready" }));
            for (string line; (line = input.ReadLine()) != null;)
            {
                var request = Json.Deserialize<Dictionary<string, object>>(line);
                string action = (string)request["action"];
                if (action == "close") break;
                object reply = action == "stage-image" ? Stage((Dictionary<string, object>)request["image"])
                    : action == "apply" ? Apply(request)
                    : action == "apply-status" ? Status((string)request["requestId"])
                    : new Dictionary<string, object> { { "status", "failed" }, { "message", "알 수 없는 요청: " + action } };
                output.WriteLine(Json.Serialize(reply));
            }
            return 0;
        }
        private static string Staged(Dictionary<string, object> file) { return Path.Combine(Server, ".staging", ((string)file["sha256"]).ToUpperInvariant()); }
        private static long Length(string path) { return File.Exists(path) ? new FileInfo(path).Length : 0; }
        /// <summary>
        /// Without data this answers the length staged so far; data is appended only at that
        /// length, so an interrupted upload resumes where it stopped.
        /// </summary>
        private static Dictionary<string, object> Stage(Dictionary<string, object> image)
        {
            string staged = Staged((Dictionary<string, object>)image["file"]); long length = Length(staged);
            if (image["data"] != null)
            {
                if (Convert.ToInt64(image["offset"]) != length) return new Dictionary<string, object> { { "status", "offset-mismatch" }, { "message", "전송 위치가 맞지 않습니다. 보관된 길이: " + length } };
                byte[] data = Convert.FromBase64String((string)image["data"]);
                Directory.CreateDirectory(Path.GetDirectoryName(staged));
                using (var stream = new FileStream(staged, FileMode.Append, FileAccess.Write)) stream.Write(data, 0, data.Length);
                length += data.Length;
            }
            return new Dictionary<string, object> { { "status", "staged" }, { "imageOffset", length } };
        }
        private static string Sha256(Stream stream) { using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", ""); }
        private static string Sha256(string path) { using (var stream = File.OpenRead(path)) return Sha256(stream); }
        /// <summary>
        /// Every entry is checked before anything is written; with mirrorImages, images under
        /// DeskTop/Images that the list does not name are removed.
        /// </summary>
        private static Dictionary<string, object> Apply(Dictionary<string, object> request)
        {
            string id = (string)request["requestId"];
            var files = ((IEnumerable)request["files"]).Cast<Dictionary<string, object>>().ToList();
            foreach (var file in files)
            {
                bool image = file.ContainsKey("assetSize"); string staged = Staged(file);
                bool valid = image ? Length(staged) == Convert.ToInt64(file["assetSize"]) && Sha256(staged) == ((string)file["sha256"]).ToUpperInvariant()
                    : Sha256(new MemoryStream(Convert.FromBase64String((string)file["contentBase64"]))) == ((string)file["sha256"]).ToUpperInvariant();
                if (!valid) return Keep(id, new Dictionary<string, object> { { "status", "failed" }, { "requestId", id }, { "acceptance", "not-accepted" }, { "servers", new object[0] }, { "message", "파일 확인 실패로 접수하지 않았습니다: " + file["path"] } });
            }
            int written = 0, removed = 0;
            foreach (var file in files)
            {
                string target = Path.Combine(Server, ((string)file["path"]).Replace('/', Path.DirectorySeparatorChar));
                if (File.Exists(target) && Sha256(target) == ((string)file["sha256"]).ToUpperInvariant()) continue;
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (file.ContainsKey("assetSize")) File.Copy(Staged(file), target, true); else File.WriteAllBytes(target, Convert.FromBase64String((string)file["contentBase64"]));
                written++;
            }
            foreach (var file in files.Where(f => f.ContainsKey("assetSize"))) File.Delete(Staged(file));
            string images = Path.Combine(Server, "DeskTop", "Images");
            if (request.ContainsKey("mirrorImages") && (bool)request["mirrorImages"] && Directory.Exists(images))
            {
                var named = new HashSet<string>(files.Select(f => (string)f["path"]), StringComparer.OrdinalIgnoreCase);
                foreach (string file in Directory.GetFiles(images, "*", SearchOption.AllDirectories))
                    if (!named.Contains(file.Substring(Server.Length + 1).Replace('\\', '/'))) { File.Delete(file); removed++; }
            }
            if (written == 0 && removed == 0) return Keep(id, new Dictionary<string, object> { { "status", "nochange" }, { "requestId", id }, { "message", "변경된 파일 없음." } });
            var server = new Dictionary<string, object> { { "server", "매장 서버 (stand-in)" }, { "success", true }, { "message", "파일 " + written + "개 저장 · 이미지 " + removed + "개 삭제" }, { "connectedAddress", Server } };
            return Keep(id, new Dictionary<string, object> { { "status", "saved" }, { "requestId", id }, { "message", "매장 서버 1대 저장 완료." }, { "servers", new[] { server } } });
        }
        private static string Kept(string id) { return Path.Combine(Server, ".requests", id + ".json"); }
        private static Dictionary<string, object> Keep(string id, Dictionary<string, object> reply)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Kept(id)));
            File.WriteAllText(Kept(id), Json.Serialize(reply), new UTF8Encoding(false));
            return reply;
        }
        private static Dictionary<string, object> Status(string id)
        {
            if (File.Exists(Kept(id))) return Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(Kept(id)));
            return new Dictionary<string, object> { { "status", "unknown" }, { "requestId", id }, { "message", "이 요청번호의 저장 기록이 없습니다." } };
        }
    }
}
