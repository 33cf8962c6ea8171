/*
 * Exercises the save session type ServerSettings against scripted fake servers and throws on the
 * first failed expectation. Each scenario builds a session from a send delegate, which receives
 * the serialized request and returns a reply string, and an optional close callback. It then
 * drives SaveAsync and QueryAsync and checks the reply, PendingRequestId, the clocks and the
 * requests the fake recorded. Run covers the request lifecycle and RunImageStaging covers chunked
 * image upload; each writes a PASS marker file only after every check in it has passed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace TorvaRix.DeskTop {
internal static class ServerSaveTests {
    /// <summary>
    /// The limit is raised well above the serializer's default because image staging requests carry
    /// base64 chunks of up to 4 MB, which come to more than 5 million characters.
    /// </summary>
    private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
    /// <summary>
    /// Throws instead of returning, so one failed expectation stops the run before the PASS file is
    /// written.
    /// </summary>
    private static void Check(bool accepted, string name) {
        if (!accepted) throw new Exception("FAIL editor session: " + name);
    }
    /// <summary>
    /// Builds a fake reply echoing the given id, with two servers that share the same success flag,
    /// so a single false makes the whole reply not fully successful.
    /// </summary>
    private static string Reply(string status, string id, bool success = true) {
        return Json.Serialize(new {
            status, requestId = id, message = "fake " + status,
            servers = new[] { new { server = "server-1", success, message = "first", connectedAddress = "192.0.2.1" },
                              new { server = "server-2", success, message = "second", connectedAddress = "192.0.2.2" } }
        });
    }
    /// <summary>
    /// Blocks on the async scenarios; any exception they raise propagates and the marker file below
    /// is never written.
    /// </summary>
    internal static void Run(string output) {
        RunAsync().GetAwaiter().GetResult();
        File.WriteAllText(Path.Combine(output, "editor-session-PASS.txt"),
            "PASS fake editor: pending/partial -> same-ID status -> failed/unknown/saved; identity/malformed/server gate; duplicate clicks; close/reconnect/timeout; no reapply while unresolved");
    }
    private static async Task RunAsync() {
        // The same empty file list is passed to every save; these scenarios test request handling,
        // not file content.
        var files = new List<Dictionary<string, object>>();
        var actions = new List<Dictionary<string, object>>();
        int closes = 0, step = 0;
        using (var session = new ServerSettings(payload => {
            var action = Json.Deserialize<Dictionary<string, object>>(payload);
            actions.Add(action);
            string id = (string)action["requestId"];
            var statuses = new[] { "partial", "failed", "unknown", "saved" };
            // Arguments are evaluated left to right, so step is already incremented when step == 4
            // is tested; calls one to three ("partial", "failed", "unknown") report failure, and
            // only the fourth ("saved") reports success.
            return Task.FromResult(Reply(statuses[step++], id, step == 4));
        }, () => closes++)) {
            ServerSettings.SaveReply first = await session.SaveAsync("unused", files, null, null);
            string id = first.RequestId;
            DateTimeOffset? requested = session.SubmittedAt;
            Check(requested.HasValue && session.ResponseAt.HasValue, "request and received-response clocks recorded separately");
            // Format "N" means 32 hex digits with no hyphens; a partial reply must keep the
            // request pending and must not close the connection.
            Check(Guid.TryParseExact(id, "N", out _) && first.Status == "partial" && session.PendingRequestId == id && closes == 0, "pending is retained without close");
            Check(first.Servers != null && first.Details.Contains("192.0.2.2") && first.Details.Contains("second"), "server details preserved");
            bool blocked = false;
            // A second save while a request is unresolved must throw before it reaches the send
            // delegate, so actions stays at one entry.
            try { await session.SaveAsync("unused", files, null, null); }
            catch (InvalidOperationException) { blocked = true; }
            Check(blocked && actions.Count == 1, "no new apply while pending");
            Check((await session.QueryAsync("unused")).Status == "failed" && session.PendingRequestId == id, "failed keeps original id");
            Check((await session.QueryAsync("unused")).Status == "unknown" && session.PendingRequestId == id, "unknown keeps original id");
            Check((await session.QueryAsync("unused")).Saved && session.PendingRequestId == null, "all-success saved clears pending");
            Check(session.SubmittedAt == requested && session.QueriedAt.HasValue && session.ResponseAt.HasValue, "queries keep original request clock and record query/response clocks");
            // Every request after the first must be a status query carrying the id of the first
            // save.
            Check(actions.Skip(1).All(r => (string)r["action"] == "apply-status" && (string)r["requestId"] == id), "queries use exact original ID only");
        }
        // The close callback runs once, when the using block disposes the session.
        Check(closes == 1, "explicit close once");
        using (var session = new ServerSettings(payload => {
            var request = Json.Deserialize<Dictionary<string, object>>(payload);
            // The reply has no servers array, yet "nochange" must still count as saved and clear
            // the pending id.
            return Task.FromResult(Json.Serialize(new { status = "nochange", message = "변경된 파일 없음", requestId = (string)request["requestId"] }));
        }, null)) {
            ServerSettings.SaveReply accepted = await session.SaveAsync("unused", files, null, null);
            Check(accepted.Status == "nochange" && accepted.Saved && session.PendingRequestId == null, "Launcher7 nochange without Servers is terminal without publish job");
        }
        // Each kind produces a reply that is wrong in one way, such as a foreign id, no id,
        // truncated JSON, a failing server, no servers, or a non-final status, and none of them
        // may count as saved.
        string[] nonFull = { "mismatch", "missing", "malformed", "false-success", "empty-servers", "cancelled", "pending" };
        foreach (string kind in nonFull) {
            using (var session = new ServerSettings(payload => {
                string id = (string)Json.Deserialize<Dictionary<string, object>>(payload)["requestId"];
                if (kind == "malformed") return Task.FromResult("{");
                if (kind == "missing") return Task.FromResult("{\"status\":\"saved\"}");
                if (kind == "empty-servers") return Task.FromResult(Json.Serialize(new { status = "saved", requestId = id, servers = new object[0] }));
                return Task.FromResult(Reply(kind == "cancelled" ? "cancelled" : kind == "pending" ? "pending" : "saved",
                    kind == "mismatch" ? Guid.NewGuid().ToString("N") : id, kind != "false-success"));
            }, null)) {
                ServerSettings.SaveReply reply = await session.SaveAsync("unused", files, null, null);
                // The request stays pending under its own id, so only a status query can resolve
                // it later.
                Check(!reply.Saved && session.PendingRequestId == reply.RequestId, "non-final or invalid " + kind + " is never saved");
            }
        }
        // Only "rejected" combines status failed, the matching id, acceptance "not-accepted" and
        // an empty servers list; each other kind breaks exactly one of these conditions.
        foreach (string kind in new[] { "rejected", "wrong-id", "partial", "contradictory" }) {
            using (var session = new ServerSettings(payload => {
                string id = (string)Json.Deserialize<Dictionary<string, object>>(payload)["requestId"];
                return Task.FromResult(Json.Serialize(new {
                    status = kind == "partial" ? "partial" : "failed",
                    requestId = kind == "wrong-id" ? "other" : id,
                    acceptance = "not-accepted",
                    servers = kind == "contradictory" ? new object[] { new { success = true } } : new object[0]
                }));
            }, null)) {
                ServerSettings.SaveReply result = await session.SaveAsync("unused", files, null, null);
                Check(result.ConfirmedNotAccepted == (kind == "rejected") && !result.Saved, "strict not-accepted gate " + kind);
                // Releasing the pending id is tied to proven non-acceptance, and every other case
                // keeps the request unresolved.
                Check((session.PendingRequestId == null) == (kind == "rejected"), "only proven nonacceptance releases request " + kind);
                if (kind == "rejected") Check((await session.SaveAsync("unused", files, null, null)).RequestId != result.RequestId, "new request allowed after proven nonacceptance");
            }
        }
        int serializationCalls = 0;
        // The dictionary contains itself, so serializing the save request fails before anything is
        // sent.
        var cycle = new Dictionary<string, object>(); cycle["cycle"] = cycle;
        using (var session = new ServerSettings(payload => { serializationCalls++; return Task.FromResult("{}"); }, null)) {
            bool blocked = false;
            try { await session.SaveAsync("unused", new List<Dictionary<string, object>> { cycle }, null, null); }
            catch (InvalidOperationException) { blocked = true; }
            catch (ArgumentException) { blocked = true; }
            // Mono reports the circular reference as TargetInvocationException around an
            // InvalidOperationException.
            catch (System.Reflection.TargetInvocationException ex) when (ex.GetBaseException() is InvalidOperationException) { blocked = true; }
            // serializationCalls == 0 shows the delegate was never reached, and no pending id may
            // be left behind.
            Check(blocked && serializationCalls == 0 && session.PendingRequestId == null, "serialization failure before send never creates unresolved request");
        }
        // The first send waits on this task, which keeps the request in flight while the duplicate
        // save and the query run.
        var barrier = new TaskCompletionSource<string>();
        var duplicateActions = new List<Dictionary<string, object>>();
        using (var session = new ServerSettings(payload => {
            duplicateActions.Add(Json.Deserialize<Dictionary<string, object>>(payload));
            return barrier.Task;
        }, null)) {
            Task<ServerSettings.SaveReply> first = session.SaveAsync("unused", files, null, null);
            int blocked = 0;
            try { await session.SaveAsync("unused", files, null, null); } catch (InvalidOperationException) { blocked++; }
            try { await session.QueryAsync("unused"); } catch (InvalidOperationException) { blocked++; }
            Check(blocked == 2 && duplicateActions.Count == 1, "double click and concurrent query are blocked");
            // Completes the held send so the first save can finish before the session is disposed.
            barrier.SetResult(Reply("partial", (string)duplicateActions[0]["requestId"], false));
            await first;
        }
        // The first send throws each fault in turn; later sends answer "saved".
        Exception[] faults = { new TimeoutException("fake timeout"), new EndOfStreamException("fake close") };
        foreach (Exception fault in faults) {
            var calls = new List<Dictionary<string, object>>();
            int reconnectClose = 0;
            using (var session = new ServerSettings(payload => {
                var request = Json.Deserialize<Dictionary<string, object>>(payload);
                calls.Add(request);
                if (calls.Count == 1) throw fault;
                return Task.FromResult(Reply("saved", (string)request["requestId"]));
            }, () => reconnectClose++)) {
                ServerSettings.SaveReply timeout = await session.SaveAsync("unused", files, null, null);
                string id = timeout.RequestId;
                Check(!session.ResponseAt.HasValue, "timeout/EOF does not fabricate received response clock");
                // An exception from the send must turn into an "unknown" status, invoke the close
                // callback once and mark the session not ready, while keeping the request id.
                Check(timeout.Status == "unknown" && !session.SessionReady && reconnectClose == 1, "transport fault preserves uncertain request and drops connection");
                // calls[1] is the first request after the fault, and it must be a status query
                // with the original id rather than a second apply.
                Check((await session.QueryAsync("unused")).Saved && (string)calls[1]["action"] == "apply-status" && (string)calls[1]["requestId"] == id, "reconnection queries original ID without reapply");
                // Disposed inside the using block so the query after it runs against a disposed
                // session.
                session.Dispose();
                bool disposed = false;
                try { await session.QueryAsync("unused"); }
                catch (ObjectDisposedException) { disposed = true; }
                Check(disposed, "disposed session cannot send requests");
            }
        }
    }
    /// <summary>
    /// Stages a file of 4194314 bytes against a fake server that resumes at offset 2, then applies
    /// it and checks the resulting order of requests.
    /// </summary>
    internal static void RunImageStaging(string root) {
        string source = Path.Combine(root, "staging-fixture.bin");
        byte[] bytes = new byte[4194314];
        // Position-dependent content lets SequenceEqual catch chunks taken from the wrong offset.
        for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i % 251);
        File.WriteAllBytes(source, bytes);
        var files = new List<Dictionary<string, object>> { new Dictionary<string, object> {
            { "path", "DeskTop/Images/1920x1080/sample.png" }, { "assetSize", (long)bytes.Length },
            { "sourcePath", source }, { "sha256", new string('A', 64) } } };
        var calls = new List<Dictionary<string, object>>();
        // The fake starts with 2 bytes already held, so 4194312 bytes remain: at most 4194304 fit
        // in one chunk, which leaves at least one more chunk of at least 8 bytes, each of which
        // must start where the last one ended.
        long offset = 2; int stages = 0;
        using (var session = new ServerSettings(payload => {
            var request = Json.Deserialize<Dictionary<string, object>>(payload); calls.Add(request);
            string action = (string)request["action"];
            if (action == "stage-image") {
                stages++; var image = (Dictionary<string, object>)request["image"];
                // A stage request without data is only answered with the current offset, which is
                // how the session learns where to resume.
                if (image["data"] != null) {
                    byte[] chunk = Convert.FromBase64String((string)image["data"]); long start = Convert.ToInt64(image["offset"]);
                    Check(start == offset && chunk.Length <= 4194304 && chunk.SequenceEqual(bytes.Skip((int)start).Take(chunk.Length)), "resume chunks and 4MB bounds preserved");
                    offset += chunk.Length;
                }
                return Task.FromResult(Json.Serialize(new { status = "staged", imageOffset = offset }));
            }
            if (action == "apply") {
                // Apply is accepted only once staging has reached the full length and the payload
                // no longer contains the local source path.
                Check((bool)request["mirrorImages"] && !payload.Contains("sourcePath") && offset == bytes.Length, "mirror apply follows completed image staging without local path");
                return Task.FromResult(Reply("partial", (string)request["requestId"], false));
            }
            Check(action == "apply-status", "query must not restage images");
            return Task.FromResult(Reply("saved", (string)request["requestId"]));
        }, null)) {
            // Blocks synchronously; the reply is partial, so the request remains pending for the
            // query below.
            string id = session.SaveAsync("unused", files, null, null).GetAwaiter().GetResult().RequestId;
            int initialStages = stages;
            // The status query must leave the stage count unchanged, leave exactly one apply in
            // the log, and carry the saved id.
            Check(session.QueryAsync("unused").GetAwaiter().GetResult().Saved && stages == initialStages && calls.Count(r => (string)r["action"] == "apply") == 1 && (string)calls.Last()["requestId"] == id, "same-ID query never stages or applies again");
        }
        bool sentApply = false;
        // Every send times out, so staging fails on its first request.
        using (var session = new ServerSettings(payload => {
            sentApply |= payload.Contains("\"action\":\"apply\"");
            throw new TimeoutException("fake stage timeout");
        }, null)) {
            bool timedOut = false;
            try { session.SaveAsync("unused", files, null, null).GetAwaiter().GetResult(); }
            catch (TimeoutException) { timedOut = true; }
            // A failure during staging must propagate to the caller, send no apply, leave no
            // pending request and drop the session.
            Check(timedOut && !sentApply && session.PendingRequestId == null && !session.SessionReady, "stage failure disconnects before any publish/apply");
        }
        File.WriteAllText(Path.Combine(root, "image-staging-PASS.txt"), "PASS: 4MB chunks/resume/sourcePath removal/mirror apply once/no restage on same-ID query/stage failure before apply");
    }
}
}
