/*
 * Exercises UserDisplay's server-state and reason text, its record layout, and ResultView's
 * details toggle, each through the pass helper; a failing check aborts with an exception, and only
 * a full run writes the collected PASS lines to user-display-PASS.txt under output.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace TorvaRix.DeskTop {
 internal static class UserDisplayTests {
  internal static void Run(string output){
   var checks=new List<string>();
   // The first failing check throws, so the PASS file is written only when every check passed.
   Action<bool,string> pass=(ok,text)=>{if(!ok)throw new Exception("FAIL user display: "+text);checks.Add("PASS: "+text);};
   Func<string,bool,Dictionary<string,object>> server=(name,success)=>new Dictionary<string,object>{{"server",name},{"success",success},{"message",name+" 응답"}};
   // One saved and one unsaved server, so the reason must count 1/2 and name only server-2 as
   // unsaved.
   var partial=new List<object>{server("server-1",true),server("server-2",false)};
   string reason=UserDisplay.ServerReason("partial",partial,"일부 저장");
   pass(UserDisplay.ServerState("partial",partial)=="일부완료"&&reason.Contains("1/2")&&reason.Contains("server-2 미저장: server-2 응답")&&!reason.Contains("server-1 미저장")&&reason.EndsWith("일부 저장"),"partial reply counts saved servers and names the failed one");
   var failed=new List<object>{server("server-1",false)};
   // The same unsaved list maps to a failure or to awaiting confirmation depending only on the
   // status string passed in.
   pass(UserDisplay.ServerState("failed",failed)=="실패"&&UserDisplay.ServerState("pending",failed)=="확인대기"&&UserDisplay.ServerReason("failed",failed,"실패함").Contains("0/1"),"failed reply with none saved is a failure, pending stays awaiting");
   string record=UserDisplay.Record(DateTimeOffset.Now,"완료","적용했습니다","첫 줄"+Environment.NewLine+"둘째 줄");
   string[] lines=record.Split(new[]{Environment.NewLine},StringSplitOptions.None);
   pass(lines[0].Contains("완료 · 적용했습니다")&&lines[0].StartsWith(UserDisplay.Technical(DateTimeOffset.Now).Substring(0,10))&&record.EndsWith("첫 줄"+Environment.NewLine+"둘째 줄"),"record keeps multi-line details below its first line");
   using(var view=new ResultView()){
    // Details are switched on between two publishes, so large shows that the later publish still
    // uses the detailed text, and toggling back gives the short status · summary form.
    view.Publish("완료","A","A 자세히");view.ToggleDetails();view.Publish("완료","B","B 자세히");string large=view.Text;view.ToggleDetails();string small=view.Text;
    view.Text="직접";view.ToggleDetails();
    pass(large=="B 자세히"&&small=="완료 · B"&&view.Text=="직접","result box follows the details toggle across publishes and leaves direct text alone");
   }
   // The output folder must already exist, because WriteAllText does not create it.
   File.WriteAllText(Path.Combine(output,"user-display-PASS.txt"),string.Join(Environment.NewLine,checks));
  }
 }
}
