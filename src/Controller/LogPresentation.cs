/*
 * Filters and collapses log rows for display and formats their text; it also wraps strings with
 * Windows per-user data protection. Compact drops rows that IsDiagnostic flags or that have a
 * blank message, folds close repeats into one row with a count, and returns the rest newest first.
 * Message and Details then render that count and the first and latest times.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Bravato.Controller {
  public static class LogPresentation {
    private const int OperationKind=3;
    public static bool IsDiagnostic(Dictionary<string,object> row) {
      // Repair rows and kind-3 rows are never diagnostic, even when flagged; after that an
      // explicit flag wins, and last come the fixed worker name and message prefixes, matched by
      // ordinal comparison.
      if(J.B(row,"repair") || J.I(row,"kind")==OperationKind) return false;
      if(J.B(row,"diagnostic")) return true;
      return J.S(row,"worker")=="群控" && (J.S(row,"msg").StartsWith("矿机上线：",StringComparison.Ordinal) || (J.S(row,"id")=="" && J.S(row,"msg").StartsWith("监听 UDP ",StringComparison.Ordinal)));
    }
    public static List<Dictionary<string,object>> Compact(IEnumerable<Dictionary<string,object>> source) {
      var visible=new List<Dictionary<string,object>>(); var previous=new Dictionary<string,Dictionary<string,object>>(StringComparer.Ordinal); int sequence=0;
      foreach(var original in source) {
        // The sequence advances for every input row, skipped ones included, so view_order keeps
        // each row's position in the source.
        int order=sequence++;
        if(IsDiagnostic(original) || string.IsNullOrWhiteSpace(J.S(original,"msg"))) continue;
        // Rows group by id, worker and repair flag. previous keeps only the latest visible row per
        // group, so messages A, B, A give three rows.
        var row=J.Clone(original); string key=J.Write(new object[]{J.S(row,"id"),J.S(row,"worker"),J.B(row,"repair")});
        Dictionary<string,object> last;
        DateTime previousTime,currentTime;
        // Only a non-repair row whose msg and kind match the kept row, and whose time is 0 to 60 s
        // after the kept row's time, merges. The kept time then advances, so the window slides:
        // 10:00:00, 10:00:50 and 10:01:40 fold into one row with repeat 3.
        if(!J.B(row,"repair") && previous.TryGetValue(key,out last) && J.S(last,"msg")==J.S(row,"msg") && J.I(last,"kind")==J.I(row,"kind") &&
          DateTime.TryParse(J.S(last,"time"),out previousTime) && DateTime.TryParse(J.S(row,"time"),out currentTime) &&
          (currentTime-previousTime).TotalSeconds>=0 && (currentTime-previousTime).TotalSeconds<=60) {
          // The merged row is read only if every merged row was read, and it takes the newest
          // order so it sorts to the top.
          last["repeat"]=J.I(last,"repeat",1)+1; last["time"]=J.S(row,"time"); last["view_order"]=order; last["read"]=J.B(last,"read",false) && J.B(row,"read");
          continue;
        }
        row["repeat"]=1; row["first_time"]=J.S(row,"time"); row["view_order"]=order;
        // Without an operation id the key includes order, so each visible row gets its own
        // view_key.
        row["view_key"]=J.S(row,"operation_id")=="" ? J.Write(new object[]{key,J.S(row,"time"),J.S(row,"msg"),J.I(row,"kind"),order}) : "operation:"+J.S(row,"operation_id");
        previous[key]=row; visible.Add(row);
      }
      return visible.OrderByDescending(r=>J.I(r,"view_order")).ToList();
    }
    public static string Message(Dictionary<string,object> row) { return (J.I(row,"repeat",1)>1?"（重复 "+J.I(row,"repeat")+" 次）":"")+UserText.Log(J.S(row,"msg","")); }
    public static string Details(Dictionary<string,object> row) { return UserText.Log(J.S(row,"msg","")) + (J.S(row,"updated_at")=="" ? "" : Environment.NewLine+"结果更新时间："+J.S(row,"updated_at")) + (J.I(row,"repeat",1)>1 ? Environment.NewLine+"首次："+J.S(row,"first_time")+Environment.NewLine+"最近："+J.S(row,"time")+Environment.NewLine+"共 "+J.I(row,"repeat")+" 次" : ""); }
  }

  public static class Secrets {
    /// <summary>
    /// With CurrentUser scope only the same Windows account can Read this back; Read returns "" for
    /// "" without unprotecting.
    /// </summary>
    public static string Protect(string text) { return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(text),null,DataProtectionScope.CurrentUser)); }
    public static string Read(string data) { return data=="" ? "" : Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(data),null,DataProtectionScope.CurrentUser)); }
  }
}
