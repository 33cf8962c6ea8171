using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace TorvaRix.DeskTop
{
    /// <summary>
    /// The text users see: log entries, reports, error sentences and server reply states.
    /// </summary>
    internal static class UserDisplay
    {
        /// <summary>
        /// One log entry or report: time, state and message on the first line, then the details
        /// under a 자세히보기 heading.
        /// </summary>
        internal static string Record(DateTimeOffset when, string state, string message, string details)
        {
            return Technical(when) + " · " + state + " · " + message + Environment.NewLine + "자세히보기:" + Environment.NewLine + details;
        }
        /// <summary>
        /// The first non-empty line of text, trimmed, or an empty string.
        /// </summary>
        internal static string Summary(string text)
        {
            return (text ?? "").Split('\r', '\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        }
        internal static string Error(Exception ex, string task)
        {
            return task + " 중 오류가 발생했습니다: " + ex.Message + " 자세히보기에서 이유를 확인하세요.";
        }
        /// <summary>
        /// Local time with its offset, to the second, e.g. "2026-12-15 10:04:05 +09:00".
        /// </summary>
        internal static string Technical(DateTimeOffset value)
        {
            return value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// The entries of SaveReply.Servers that are dictionaries; success counts only as a real
        /// boolean true.
        /// </summary>
        private static List<Dictionary<string, object>> Servers(object servers)
        {
            return (servers as IEnumerable ?? new object[0]).OfType<Dictionary<string, object>>().ToList();
        }
        private static bool Saved(Dictionary<string, object> server) { object success; return server.TryGetValue("success", out success) && success is bool && (bool)success; }
        internal static string ServerState(string status, object servers)
        {
            var list = Servers(servers); int saved = list.Count(Saved);
            if (saved > 0 && saved < list.Count) return "일부완료";
            if (status == "failed" && saved == 0) return "실패";
            if (status == "cancelled") return "취소";
            if (status == "saved" || status == "nochange") return "완료";
            return "확인대기";
        }
        /// <summary>
        /// For example "서버 1/2대 저장 · server-2 미저장: timeout · 일부 서버 저장 실패".
        /// </summary>
        internal static string ServerReason(string status, object servers, string message)
        {
            var list = Servers(servers);
            var parts = new List<string>();
            if (list.Count > 0) parts.Add("서버 " + list.Count(Saved) + "/" + list.Count + "대 저장");
            foreach (var server in list.Where(s => !Saved(s))) parts.Add(ServerSettings.Value(server, "server") + " 미저장: " + ServerSettings.Value(server, "message"));
            parts.Add(message);
            return string.Join(" · ", parts);
        }
    }
}
