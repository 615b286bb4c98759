/*
 * Runs two self-check suites for the controller and writes one PASS or FAIL line per check to an
 * output file. Run covers wire packets, registration bytes, fleet state merging, settings, portal
 * maintenance rows, durable logs, clock replies and portal connections. Its checks share a
 * temporary settings directory, a fleet and one device, so later checks depend on state left by
 * earlier ones. Gui drives an already populated MainForm through selection, search, concurrent
 * refresh, resize, sorting and resource dialogs. Both return 0 when all checks pass and 1 at the
 * first failure or exception.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Bravato.Controller {
    public static class SelfTests {
        /// <summary>
        /// Shared by Run, Gui and Check, and accumulates across calls; Finish writes whatever has
        /// been collected, including exception text added by the catch blocks.
        /// </summary>
        static readonly List<string> results = new List<string>();
        /// <summary>
        /// Records the outcome first and then throws on failure, so the first failing check ends
        /// the suite. The catch in Run or Gui then appends the full exception after the FAIL line.
        /// </summary>
        static void Check(string name,bool value){results.Add((value?"PASS ":"FAIL ")+name);if(!value)throw new Exception(name);}
        /// <summary>
        /// output is the path of the results file, and the return value is the exit code.
        /// </summary>
        public static int Run(string output){
            try{
                // A fixed encoded packet; decoding must yield cmd "broadcast" and worker "test".
                byte[] nativeBroadcast=Bytes("789ca9605c76564cf0654801d256409cc450c490cf9008e42703c9628612a0980e109780e58dc1ec72a08a22866c86542009d155026443d4d632000027380d3b");
                var native=Wire.Decode(nativeBroadcast);
                Check("independent native broadcast vector",J.S(native,"cmd")=="broadcast" && J.S(native,"worker")=="test");
                var originalCaptureHex="789c578b451e9e6a3404eb2d9e455c47f033e2068ab88b17f1efb63a17094542aa434e1c2a066af54c6cec4ccce494149a2b5a6d5db1d073d0b0da648c871181f5e39bef74fbf9809054deb7fc73b3beacea4fd6c845aa848b1b28ee1497";
                var captured=Wire.Decode(Bytes(originalCaptureHex));
                Check("captured original controller stop packet",J.S(captured,"cmd")=="stop_batch" && J.S(captured,"qkver")=="4.6.1" && J.I(captured,"natport")==61335);
                var message=new Dictionary<string,object>{{"cmd","log"},{"msg","中文 😀"}};
                // The message includes CJK characters and an emoji outside the BMP, so the round
                // trip also exercises surrogate pairs.
                Check("UTF-16LE round trip",J.S(Wire.Decode(Wire.Encode(message)),"msg")=="中文 😀");
                // Flipping the low bit of the last encoded byte must make Decode throw; any
                // exception counts as a rejection.
                bool rejected=false;var bad=Wire.Encode(message);bad[bad.Length-1]^=1;try{Wire.Decode(bad);}catch{rejected=true;}Check("checksum failure rejected",rejected);
                // Plain UTF-8 JSON without wire framing must also be refused by Decode.
                rejected=false;try{Wire.Decode(Encoding.UTF8.GetBytes("{\"cmd\":\"broadcast\"}"));}catch{rejected=true;}Check("plaintext status rejected",rejected);
                // The password digest is made from the password plus a fixed suffix. The check
                // requires 53 bytes, fixed values at offsets 0 and 2, and exact 16-byte slices at
                // offsets 3 and 19, compared as lowercase hex.
                var registration=Network.Registration(234567,J.Digest("TestPass123q*k#k1e"));
                Check("native controller binary registration",registration.Length==53 && registration[0]==34 && registration[2]==146 && BitConverter.ToString(registration.Skip(3).Take(16).ToArray()).Replace("-","").ToLowerInvariant()=="4d03ec663c63958bfc21279f25d77081" && BitConverter.ToString(registration.Skip(19).Take(16).ToArray()).Replace("-","").ToLowerInvariant()=="6a7fa24da21b66f77cc2dfa968a57f9d");
                // A GUID in "N" format gives each run its own temp directory, so saved settings,
                // fleet metadata and logs never mix between runs.
                string temp=Path.Combine(Path.GetTempPath(),"bravato-controller-selftest-"+Guid.NewGuid().ToString("N"));var settings=new Settings(temp);Fleet fleet=new Fleet(settings);
                var remote=new System.Net.IPEndPoint(System.Net.IPAddress.Loopback,29168);
                var status=new Dictionary<string,object>{{"cmd","broadcast"},{"pcid","unit-device"},{"worker","中文矿机"},{"running",0},{"gpu_count",2}};
                // The last Receive argument is false for direct reports; the relay-copy checks
                // below pass true.
                var w=fleet.Receive(status,remote,false);Check("new device online",w.Online(DateTime.UtcNow,60) && fleet.Snapshot().Count==1);
                fleet.Metadata(new[]{w.Id},"group","测试分组");fleet.Metadata(new[]{w.Id},"note","备注");
                // The second report renames the device. Group and note set through Metadata must
                // survive the report, while the name follows it.
                status["worker"]="新名称";fleet.Receive(status,remote,false);w=fleet.Find(w.Id);Check("metadata persists across reports",w.Group=="测试分组" && w.Note=="备注" && w.Name=="新名称");
                // A relay copy from another address must not replace the loopback address or the
                // name taken from the direct report.
                status["worker"]="中继副本";fleet.Receive(status,new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.0.2.1"),1234),true);Check("fresh LAN route preferred",fleet.Find(w.Id).Address=="127.0.0.1" && fleet.Find(w.Id).Name=="新名称");
                // A log claiming the device id in pcid1 is owned only when it arrives from the
                // device's recorded IP.
                var log=new Dictionary<string,object>{{"pcid1",w.Id}};Check("TCP log identity bound to device IP",fleet.OwnsLog(log,remote,false) && !fleet.OwnsLog(log,new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.0.2.9"),1000),false));
                // After a stop_batch is marked sent, a direct report with running 0 must switch
                // Delivery to the reported-stopped text.
                fleet.MarkSent(w.Id,"stop_batch");fleet.Receive(status,remote,false);Check("command result uses device report",fleet.Find(w.Id).Delivery=="已回报停止");
                // A fleet reloaded from the same settings keeps saved metadata but is not online
                // within 60 seconds until the device reports again.
                fleet.Save();var restarted=new Fleet(settings);Check("restart restores metadata but requires fresh liveness",restarted.Find(w.Id).Group=="测试分组" && !restarted.Find(w.Id).Online(DateTime.UtcNow,60));
                // Snapshot must hand out separate Data dictionaries, so editing one leaves the
                // fleet unchanged.
                var snapshot=fleet.Snapshot();snapshot[0].Data["worker"]="altered";Check("snapshot cannot mutate fleet",fleet.Find(w.Id).Name!="altered");
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"worker","native"},{"app_ver","4.6.1"},{"gpu_n_count",2},{"_",5}},remote,false);
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"worker","native"},{"running",0},{"cpu_usage",18},{"gpu",new object[0]},{"_",7}},remote,false);
                Check("native incremental telemetry preserves hardware and version",J.S(fleet.Find(w.Id).Data,"app_ver")=="4.6.1" && J.I(fleet.Find(w.Id).Data,"gpu_count")==2 && J.I(fleet.Find(w.Id).Data,"cpu_usage")==18);
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"running",1},{"speed",1}},remote,false);fleet.MarkSent(w.Id,"stop_batch");fleet.ObserveLog(w.Id,"停止挖矿");
                Check("native stop log confirms stop before next periodic packet",J.I(fleet.Find(w.Id).Data,"running")==0 && J.Get(fleet.Find(w.Id).Data,"speed")==null && fleet.Find(w.Id).Delivery=="已回报停止");
                // A report carrying only freespace must leave Delivery at the sent-and-waiting
                // text.
                fleet.MarkSent(w.Id,"stop_batch");fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"freespace",100},{"_",5}},remote,false);
                Check("hardware report cannot confirm stop",fleet.Find(w.Id).Delivery=="已发送，等待回报");
                // A relayed running 0 from another address must not confirm the pending stop
                // either.
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"running",0}},new System.Net.IPEndPoint(System.Net.IPAddress.Parse("192.0.2.1"),1234),true);
                Check("ignored relay copy cannot confirm LAN stop",fleet.Find(w.Id).Delivery=="已发送，等待回报");
                // freespace 50 must surface as disk_free 50, with gpu_count still 2.
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"freespace",50},{"_",7}},remote,false);
                Check("incremental aliases refresh without erasing hardware",J.I(fleet.Find(w.Id).Data,"disk_free")==50 && J.I(fleet.Find(w.Id).Data,"gpu_count")==2);
                // A running report with one per-GPU speed entry, followed by a stopped report
                // without a gpu field. The check expects an empty gpu list and no speed.
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"running",1},{"speed",2},{"gpu",new object[]{new Dictionary<string,object>{{"i",0},{"s",2}}}}},remote,false);
                fleet.Receive(new Dictionary<string,object>{{"cmd","broadcast"},{"pcid",w.Id},{"running",0}},remote,false);
                Check("stopped report clears stale per-GPU speed",J.List(J.Get(fleet.Find(w.Id).Data,"gpu")).Length==0 && J.Get(fleet.Find(w.Id).Data,"speed")==null);
                // "=1+1" gains a leading apostrophe. Embedded quotes are doubled, and every cell
                // is wrapped in quotes.
                Check("CSV formula neutralization",Export.CsvCell("=1+1")=="\"'=1+1\"" && Export.CsvCell("a,\"b")=="\"a,\"\"b\"");
                // "12345" fails the numeric minimum while "1234567" passes; the login containing a
                // space fails.
                Check("free account names and numeric minimum",Settings.ValidLogin("矿场-user") && Settings.ValidLogin("1234567") && !Settings.ValidLogin("12345") && !Settings.ValidLogin("a b"));
                // Stores a resolved portal identity whose login matches user_name, so RelayAccount
                // reports the stored id 654321.
                settings.Update(x=>{x["user_name"]="new-account";x["password_dpapi"]=Settings.ProtectPassword("unit-test-password");x["portal_account_login"]="new-account";x["portal_account_credential"]=J.Digest("unit-test-passwordq*k#k1e");x["portal_account_id"]=654321;});
                Check("resolved identity keeps native relay numeric",settings.RelayAccount==654321);
                // Once user_name no longer matches the stored portal login, RelayAccount drops to
                // 0 rather than reusing 654321.
                settings.Update(x=>x["user_name"]="another-account");Check("stale identity is never reused",settings.RelayAccount==0);
                // A numeric user_name is used directly as the relay account.
                settings.Update(x=>x["user_name"]="234567");Check("legacy numeric login remains valid",settings.RelayAccount==234567);
                // RelayHash must be rebuilt from the DPAPI-protected password, and the plaintext
                // must not appear in the settings file.
                settings.Update(x=>x["password_dpapi"]=Settings.ProtectPassword("unit-test-password"));Check("DPAPI encrypted password round trip",settings.RelayHash()==J.Digest("unit-test-passwordq*k#k1e") && !File.ReadAllText(settings.FileName).Contains("unit-test-password"));
                // An update that throws must leave the snapshot at its earlier listen_port value.
                rejected=false;try{settings.Update(x=>x["listen_port"]=0);}catch{rejected=true;}Check("invalid config update is atomic",rejected && J.I(settings.Snapshot(),"listen_port")==9169);
                var rows=new[]{new Dictionary<string,object>{{"time",DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")},{"id","rig"},{"worker","维护员"},{"msg","设置中"},{"kind",2},{"repair",true},{"operation_id","maintenance-test"},{"operation_state","pending"}}};
                // A pending repair row; the next snapshot uses the same row after it succeeds.
                // Both must map to the same id, with the later state "success".
                var pending=PortalMaintenance.Snapshot(rows,DateTime.MinValue,DateTime.Now);
                rows[0]["msg"]="设置成功";rows[0]["operation_state"]="success";rows[0]["read"]=true;var finished=PortalMaintenance.Snapshot(rows,DateTime.MinValue,DateTime.Now);
                Check("portal maintenance receipt replaces pending row",J.S(J.Map(pending[0]),"id")==J.S(J.Map(finished[0]),"id") && J.S(J.Map(finished[0]),"state")=="success");
                // A start time one minute in the future drops the row, because its time falls
                // before that bound.
                Check("portal maintenance excludes another account's older entries",PortalMaintenance.Snapshot(rows,DateTime.Now.AddMinutes(1),DateTime.Now).Length==0);
                rows[0]["repair"]=false;Check("portal maintenance excludes worker diagnostics",PortalMaintenance.Snapshot(rows,DateTime.MinValue,DateTime.Now).Length==0);
                // 100 parallel adds must all be present in memory and in a LogBook freshly loaded
                // from the same directory.
                var logs=new LogBook(temp);Parallel.For(0,100,i=>logs.Add("unit-device","worker",i.ToString(),2,false,false));Check("concurrent durable log writes",logs.Snapshot().Count==100 && new LogBook(temp).Snapshot().Count==100);
                logs.ReadAll();Check("mark read durable",new LogBook(temp).Snapshot().All(x=>J.B(x,"read")));
                // Removes only the entry whose msg is "5", leaving 99 after reload.
                logs.Clear(x=>J.S(x,"msg")=="5");Check("clear log durable",new LogBook(temp).Snapshot().Count==99);
                var clockRequest=new Dictionary<string,object>{{"os",true},{"pcid","clock-fixture"},{"clock_nonce",new string('a',32)}};
                // With a +08:00 offset, utc_offset_seconds must be 8 × 3600 = 28800, and utc_ms is
                // the same instant expressed in UTC milliseconds.
                var clockReply=ClockReply.Create(clockRequest,new DateTimeOffset(2026,10,21,12,0,0,TimeSpan.FromHours(8)));
                Check("Linux clock uses UTC instant and controller timezone",J.S(clockReply,"utc_ms")=="1792555200000" && J.I(clockReply,"utc_offset_seconds")==28800 && J.S(clockReply,"pcid")=="clock-fixture" && J.S(Wire.Decode(Wire.Encode(clockReply)),"clock_nonce")==new string('a',32));
                // A request with os false gets a null reply instead of a clock packet.
                clockRequest["os"]=false;Check("no clock response for old Windows clients",ClockReply.Create(clockRequest,DateTimeOffset.Now)==null);
                clockRequest["os"]=true;clockRequest["clock_nonce"]="invalid";Check("invalid clock challenge rejected",ClockReply.Create(clockRequest,DateTimeOffset.Now)==null);
                // After Remove, a freshly loaded fleet must be empty, so removal is persisted.
                fleet.Remove(new[]{w.Id});Check("remove metadata durable",new Fleet(settings).Snapshot().Count==0);
                // Receives Check itself, so its failures stop the run the same way and land in the
                // same results list.
                PortalConnectionTests.Run(Check,settings);
                return Finish(output,0);
            }catch(Exception ex){results.Add(ex.ToString());return Finish(output,1);}
        }
        /// <summary>
        /// Parses hex pairs into bytes, so "7a" becomes 122. Integer division ignores an odd
        /// trailing character, and non-hex digits throw.
        /// </summary>
        static byte[] Bytes(string h){
            return Enumerable.Range(0,h.Length/2).Select(i=>Convert.ToByte(h.Substring(i*2,2),16)).ToArray();
        }
        /// <summary>
        /// Creates the output's parent directory if needed, writes results as UTF-8 without BOM,
        /// and returns code unchanged.
        /// </summary>
        static int Finish(string path,int code){Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));File.WriteAllLines(path,results,new UTF8Encoding(false));return code;}
        /// <summary>
        /// The checks assume the fleet holds four devices, matching the four expected targets and
        /// the four entries in counts.
        /// </summary>
        public static int Gui(MainForm form,Fleet fleet,LogBook logs,Settings settings,string output){
            try{
                // Checking all visible rows should target all four devices.
                form.Show();Application.DoEvents();form.Grid.SelectVisible(true);Check("visible selection",form.Grid.Targets().Length==4);
                // The footer search only locates rows; it must not hide rows or drop checked
                // targets.
                form.Grid.Search="NVIDIA-01";form.RefreshFleet();Check("footer search preserves rows and checked targets",form.Grid.Rows.Count==4 && form.Grid.Targets().Length==4 && form.Grid.FindNext("NVIDIA-01",1));
                // Once a column filter hides rows, Targets must return only the visible checked
                // device.
                form.Grid.Filters[1]="NVIDIA-01";form.RefreshFleet();Check("filtered targets never include hidden checked devices",form.Grid.Targets().Length==1);
                form.Grid.Filters.Clear();form.Grid.Search="";form.RefreshFleet();form.Grid.Invert();Check("invert selection",form.Grid.Targets().Length==0);
                // Adds 200 logs on a worker thread while the UI thread refreshes 30 times. The
                // count uses >= because the log book may already hold entries.
                var task=Task.Run(()=>{for(int i=0;i<200;i++)logs.Add("demo-0","TEST","并发日志 "+i,2,false,false);});
                for(int i=0;i<30;i++){form.RefreshFleet();form.RefreshLogs();Application.DoEvents();}task.Wait();Check("concurrent log snapshot",logs.Snapshot().Count>=200);
                form.RefreshLogs();
                // The grid must widen by exactly the 160 pixels added to the client width.
                int before=form.Grid.Width;form.ClientSize=new Size(form.ClientSize.Width+160,form.ClientSize.Height+80);Application.DoEvents();
                Check("main grid follows window resize",form.Grid.Width==before+160);
                // Four rigs already exist in fleet; exercise numeric ordering explicitly after replacing GPU counts.
                int[] counts=new[]{2,10,20,100};int k=0;
                // Feeds each device a clone of its own data with a new gpu_count, sent from its
                // own address as a direct report.
                foreach(var worker in fleet.Snapshot()){var packet=J.Clone(worker.Data);packet["cmd"]="broadcast";packet["pcid"]=worker.Id;packet["gpu_count"]=counts[k++];fleet.Receive(packet,new System.Net.IPEndPoint(System.Net.IPAddress.Parse(worker.Address),worker.Port),false);}
                form.RefreshFleet();form.Grid.Sort(form.Grid.Columns[6],ListSortDirection.Ascending);
                // Numeric ordering puts 2 first and 100 last, whereas text ordering would put "10"
                // and "100" before "2".
                Check("device counts sort numerically",Convert.ToString(form.Grid.Rows[0].Cells[6].Value)=="2" && Convert.ToString(form.Grid.Rows[3].Cells[6].Value)=="100");
                string[] dialogs={"frmGroupsMgr","frmMyView","frmSelectCols","frmExport","frmBatchSetEx","frmBatchShutdown","frmCleanOptions","frmAutoWorkerName","frmInput","frmAddPool","frmAddWallet","frmServerSet","frmStartMiner"};
                // Each named resource dialog must open with a positive width and at least one
                // named control, and is disposed after closing.
                foreach(var id in dialogs){using(var dialog=new ResourceDialog(id)){dialog.Show(form);Application.DoEvents();Check("dialog resource "+id,dialog.ClientSize.Width>0 && dialog.View.Named.Count>0);dialog.Close();}}
                form.Close();return Finish(output,0);
            }catch(Exception ex){results.Add(ex.ToString());return Finish(output,1);}            
        }
    }
}
