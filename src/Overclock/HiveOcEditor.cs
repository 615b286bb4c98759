/*
 * A WinForms control that lists NVIDIA cards, grouped by worker, and sends overclock commands
 * built in a settings dialog to whatever handler is assigned to Submit. SetCards stores copies of
 * the cards and rebuilds the rows. In single-card mode each card gets an OcGpuRow, with a worker
 * label above each group when more than one worker is present; in all mode a single OcAllRow is
 * shown. Clicking Edit on a row goes through OpenSettings, CreateSettingsDialog, ApplyDialog and
 * ValidateTargets before Submit is called. After every rebuild, Busy(busy) is applied again so the
 * new rows take on the current busy state.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bravato.Ui;
namespace Bravato.Overclock {
 public sealed class HiveOcEditor:UserControl {
  /// <summary>
  /// Holds the results of Copy() for each card passed to SetCards; the Cards property hands out
  /// further Copy() results rather than these instances.
  /// </summary>
  readonly List<OcCard> cards=new List<OcCard>();
  readonly Label count=new Label(),status=new Label(),legend=new Label();
  readonly Button refresh=new LightButton(),close=new LightButton();
  readonly LightButton single=new LightButton{Name="SingleCardMode",Text="单卡超频",Visible=false};
  readonly OcGaugeButton all=new OcGaugeButton();
  readonly Panel toolbar,list=new Panel(),header=new Panel();
  readonly List<Button> extraActions=new List<Button>();readonly ToolTip tips=new ToolTip();
  readonly ProgressBar refreshProgress=new ProgressBar{Name="RefreshProgress",Visible=false,Minimum=0,Maximum=100};
  /// <summary>
  /// Keyed by worker id (rig.Key in RebuildRows); a message only appears in a worker header label,
  /// and those labels exist only when more than one worker is listed.
  /// </summary>
  readonly Dictionary<string,string> deviceResults=new Dictionary<string,string>();
  /// <summary>
  /// layingOut stops LayoutRows from re-entering when its own resizing fires list.SizeChanged;
  /// modeSwitch stays false until EnableModes runs.
  /// </summary>
  bool busy,layingOut,modeSwitch,allMode;
  public string StatusText{get{return status.Text;}}
  public bool IsBusy{get{return busy;}}
  public bool AllMode{get{return allMode;}}
  public int VisibleGpuRows{get{return list.Controls.OfType<OcGpuRow>().Count();}}
  public int VisibleAllRows{get{return list.Controls.OfType<OcAllRow>().Count();}}
  public string ModeHint{get{return !allMode?(modeSwitch?"点击行末“设置”设置单卡，或切换到“全部超频”。":"点击行末“设置”设置单卡，或使用“全部设置”。"):"点击行末“设置”，统一设置所选矿机的全部显卡。";}}
  public void SetDeviceResult(string id,string message){deviceResults[id]=message;RebuildRows();Busy(busy);}
  public void ClearDeviceResults(){deviceResults.Clear();}
  /// <summary>
  /// Percent is completed*100/total with integer division, clamped to 0..100; for example 3 of 8
  /// gives 37, and a total of zero or less gives 0.
  /// </summary>
  public void ApplyProgress(int completed,int total,int seconds,string message){refreshProgress.Visible=true;refreshProgress.Value=total<=0?0:Math.Max(0,Math.Min(100,completed*100/total));Status("超频设置："+completed+" / "+total+" 台，已用时 "+seconds+" 秒；"+message);}
  public event Action<bool> ModeChanged;
  public OcCard[] Cards{get {return cards.Select(c=>c.Copy()).ToArray();}}
  public Action<Dictionary<string,Dictionary<string,object>>> Submit=commands=>{};
  public Action Reload=()=>{};
  /// <summary>
  /// Lays out the toolbar from right to left: all is pinned 104 px from the right edge, then single
  /// (only when modeSwitch is set), then refresh, then the extra actions in the order they were
  /// added, with 8 px gaps; count takes whatever width is left, never below 0.
  /// </summary>
  void ArrangeActions(){all.Location=new Point(toolbar.Width-UiDpi.Px(104),UiDpi.Px(1));int right=all.Left-UiDpi.Px(8);if(modeSwitch){right-=single.Width;single.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);}right-=refresh.Width;refresh.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);foreach(var action in extraActions){right-=action.Width;action.Location=new Point(right,UiDpi.Px(1));right-=UiDpi.Px(8);}count.Width=Math.Max(0,right-count.Left);}
  public HiveOcEditor() {
   AutoScaleMode=AutoScaleMode.None;Font=new Font("微软雅黑",UiDpi.Px(12),FontStyle.Regular,GraphicsUnit.Pixel);BackColor=Color.White;ForeColor=OcVisual.Ink;Size=UiDpi.Size(744,389);
   var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(UiDpi.Px(8),UiDpi.Px(4),UiDpi.Px(8),UiDpi.Px(4))};
   // The rows are toolbar 30 px, column header 24 px, scrolling list filling the rest, and footer
   // 38 px.
   root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(30)));root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(24)));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,UiDpi.Px(38)));Controls.Add(root);
   toolbar=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
   count.Text="NVIDIA 显卡";count.AutoSize=false;count.AutoEllipsis=true;count.Bounds=UiDpi.Rect(1,6,360,19);toolbar.Controls.Add(count);
   refresh.Text="刷新";refresh.Size=UiDpi.Size(58,26);refresh.UseVisualStyleBackColor=true;refresh.Click+=(s,e)=>Reload();toolbar.Controls.Add(refresh);
   // Once modes are enabled this button switches to all mode; before that it opens the settings
   // dialog for every card (null target).
   all.Text="全部设置";all.Name="AllCardMode";all.Size=UiDpi.Size(104,26);all.AccessibleName="设置全部显卡超频";all.Click+=(s,e)=>{if(modeSwitch)ShowAllMode(true);else OpenSettings(null);};toolbar.Controls.Add(all);
   single.Size=UiDpi.Size(86,26);single.AccessibleName="显示单卡超频";single.Click+=(s,e)=>ShowAllMode(false);toolbar.Controls.Add(single);
   toolbar.Resize+=(s,e)=>ArrangeActions();root.Controls.Add(toolbar,0,0);
   // The header is painted using the list's client width so its columns line up with rows that
   // have lost width to the scrollbar.
   header.Dock=DockStyle.Fill;header.Margin=Padding.Empty;header.BackColor=OcVisual.Header;header.Paint+=(s,e)=>{if(allMode)OcAllRow.DrawHeader(e.Graphics,Font,Math.Max(1,list.ClientSize.Width));else OcVisual.DrawHeader(e.Graphics,Font,Math.Max(1,list.ClientSize.Width));};root.Controls.Add(header,0,1);
   list.Dock=DockStyle.Fill;list.Margin=Padding.Empty;list.AutoScroll=true;list.SizeChanged+=(s,e)=>LayoutRows();root.Controls.Add(list,0,2);
   var footer=new Panel{Dock=DockStyle.Fill,Margin=Padding.Empty};
   status.Text="点击行末“设置”设置单卡，或使用“全部设置”。";status.AutoEllipsis=true;status.Bounds=UiDpi.Rect(0,1,620,17);footer.Controls.Add(status);
   legend.Text="频率 MHz；功耗 W。参数灰字为超频方案，黑字为实际读数。";legend.ForeColor=OcVisual.Muted;legend.Bounds=UiDpi.Rect(0,19,620,17);legend.AutoEllipsis=true;footer.Controls.Add(legend);
   close.Text="关闭";close.Size=UiDpi.Size(65,25);close.UseVisualStyleBackColor=true;close.Visible=false;footer.Controls.Add(close);
   footer.Controls.Add(refreshProgress);
   // A visible close button reserves 78 px on the right; the progress bar sits in the last 120 px
   // of the remaining width, and status shrinks by 128 px while the bar is shown.
   Action arrangeFooter=delegate{int right=Math.Max(0,footer.Width-(close.Visible?UiDpi.Px(78):0));legend.Width=right;status.Width=Math.Max(0,right-(refreshProgress.Visible?UiDpi.Px(128):0));refreshProgress.Bounds=new Rectangle(right-UiDpi.Px(120),UiDpi.Px(3),UiDpi.Px(120),UiDpi.Px(12));close.Location=new Point(footer.Width-UiDpi.Px(65),UiDpi.Px(6));close.BringToFront();};
   footer.Resize+=(s,e)=>arrangeFooter();close.VisibleChanged+=(s,e)=>arrangeFooter();refreshProgress.VisibleChanged+=(s,e)=>arrangeFooter();
   // An empty card set produces the "no cards" placeholder and the initial button enabled states.
   root.Controls.Add(footer,0,3);SetCards(new OcCard[0]);
  }
  /// <summary>
  /// Starts in all mode only when more than one worker is selected; with 1 it opens in single-card
  /// mode.
  /// </summary>
  public void EnableModes(int selectedWorkers){modeSwitch=true;single.Visible=true;all.Text="全部超频";all.AccessibleName="显示全部超频";allMode=selectedWorkers>1;ArrangeActions();UpdateMode();RebuildRows();Busy(busy);if(ModeChanged!=null)ModeChanged(allMode);}
  /// <summary>
  /// statusWasMode must be read before allMode changes, because ModeHint depends on it; the status
  /// text is replaced only if it was showing the old hint, so any other message stays.
  /// </summary>
  public void ShowAllMode(bool value){if(!modeSwitch||busy||allMode==value)return;bool statusWasMode=status.Text==ModeHint;allMode=value;list.AutoScrollPosition=Point.Empty;UpdateMode();RebuildRows();Busy(busy);if(statusWasMode)Status(ModeHint);if(ModeChanged!=null)ModeChanged(allMode);}
  void UpdateMode(){single.Selected=!allMode;all.Selected=allMode;legend.Text=allMode?"频率 MHz；功耗 W；风扇 %。灰字为超频方案，各卡不同表示方案不一致。":"频率 MHz；功耗 W。参数灰字为超频方案，黑字为实际读数。";header.Invalidate();}
  public void AddAction(string text,Action action){var button=new LightButton{Text=text,Size=UiDpi.Size(76,26)};button.Click+=(s,e)=>action();extraActions.Add(button);toolbar.Controls.Add(button);ArrangeActions();}
  public void EnableClose(Action action){close.Visible=true;close.Click+=(s,e)=>action();}
  /// <summary>
  /// The tooltip shows the full text, which the AutoEllipsis label may cut off.
  /// </summary>
  public void Status(string text){text=Bravato.Controller.UserText.Delivery(text);status.Text=text;tips.SetToolTip(status,text);}
  /// <summary>
  /// The bar stays visible while reading, and afterwards only if nothing failed; successes are
  /// completed minus failed.
  /// </summary>
  public void RefreshProgress(int completed,int total,int failed,int seconds,bool reading){refreshProgress.Visible=reading || failed==0;refreshProgress.Value=total<=0?100:Math.Max(0,Math.Min(100,completed*100/total));Status(reading?("正在刷新显卡："+completed+" / "+total+" 台，已用时 "+seconds+" 秒"+(failed>0?("，失败 "+failed+" 台"):"")):("刷新完成：成功 "+(completed-failed)+" 台，失败 "+failed+" 台，用时 "+seconds+" 秒"));}
  /// <summary>
  /// Affects the count label only on the next SetCards; ApplyDialog stops after validation when
  /// this is set.
  /// </summary>
  public bool Preview;
  public void Busy(bool value){busy=value;foreach(Button action in extraActions)action.Enabled=!busy;refresh.Enabled=!busy;single.Enabled=!busy;all.Enabled=!busy&&(modeSwitch||cards.Count>0);
  foreach(OcGpuRow row in list.Controls.OfType<OcGpuRow>())row.SetBusy(busy);foreach(OcAllRow row in list.Controls.OfType<OcAllRow>())row.SetBusy(busy);}
  /// <summary>
  /// Duplicates are checked before cards is cleared, so a throw leaves the previous list and rows
  /// unchanged.
  /// </summary>
  public void SetCards(IEnumerable<OcCard> values){var next=values.Select(c=>c.Copy()).ToArray();if(next.Select(c=>c.Identity).Distinct().Count()!=next.Length)throw new ArgumentException("显卡地址重复，请刷新客户端清单");
   cards.Clear();cards.AddRange(next);count.Text="NVIDIA · "+cards.Count+" 张显卡"+(Preview?" · 演示":"");
   RebuildRows();Busy(busy);}
  /// <summary>
  /// AutoScrollPosition.Y is negative when scrolled, so it is negated here and restored after the
  /// rebuild; removed controls are disposed.
  /// </summary>
  void RebuildRows(){int oldScroll=-list.AutoScrollPosition.Y;list.SuspendLayout();
   foreach(var c in list.Controls.Cast<Control>().ToArray()){list.Controls.Remove(c);c.Dispose();}
   bool multiple=cards.Select(c=>c.WorkerId).Distinct().Count()>1;int number=0;
   if(allMode&&cards.Count>0){var row=new OcAllRow(Cards){Margin=Padding.Empty};row.Edit=()=>OpenSettings(null);list.Controls.Add(row);}else{
    foreach(var rig in cards.GroupBy(c=>c.WorkerId)) {
     if(multiple)list.Controls.Add(new Label{Text=rig.First().WorkerName+"  ·  "+rig.Count()+" 张显卡"+(deviceResults.ContainsKey(rig.Key)?("  ·  "+deviceResults[rig.Key]):""),AutoEllipsis=true,Height=UiDpi.Px(22),Margin=Padding.Empty,Padding=new Padding(UiDpi.Px(7),UiDpi.Px(2),0,0),BackColor=OcVisual.Header,ForeColor=OcVisual.Muted});
     // number keeps counting across workers, so the alternating shading continues from one group
     // to the next; each row's Edit opens settings for that one card.
     foreach(OcCard card in rig){OcCard target=card;var row=new OcGpuRow(card,number++%2==1){Margin=Padding.Empty};row.Edit=()=>OpenSettings(target);list.Controls.Add(row);}
    }}
   if(cards.Count==0)list.Controls.Add(new Label{Text="暂无 NVIDIA 显卡\n点击刷新获取显卡",Height=UiDpi.Px(allMode?36:125),TextAlign=ContentAlignment.MiddleCenter,ForeColor=OcVisual.Muted});
   list.ResumeLayout();LayoutRows();list.AutoScrollPosition=new Point(0,oldScroll);}
  /// <summary>
  /// Two passes: first stack the controls at width 1 and set AutoScrollMinSize to the total height
  /// so the scrollbar's visibility settles; then ClientSize.Width is final and the rows are resized
  /// to it minus 1. Offsets start at AutoScrollPosition.Y so the content keeps its scroll position.
  /// </summary>
  void LayoutRows(){ if(layingOut)return;layingOut=true;try{int total=list.Controls.Cast<Control>().Sum(c=>c.Height);list.SuspendLayout();int z=list.AutoScrollPosition.Y;foreach(Control c in list.Controls){c.Margin=Padding.Empty;c.SetBounds(0,z,1,c.Height);z+=c.Height;}
   list.AutoScrollMinSize=new Size(0,total);list.ResumeLayout(true);
   int w=Math.Max(1,list.ClientSize.Width-1);int y=list.AutoScrollPosition.Y;foreach(Control c in list.Controls){c.SetBounds(0,y,w,c.Height);y+=c.Height;}header.Invalidate();}finally{layingOut=false;}}
  public HiveOcSettingsDialog CreateSettingsDialog(OcCard card=null) {
   // A null card targets every card; otherwise the card is looked up by Identity in the current
   // list, so a card that is no longer listed gives an empty array and the throw below.
   OcCard[] targets=card==null?Cards:Cards.Where(c=>c.Identity==card.Identity).ToArray();
   if(targets.Length==0)throw new ArgumentException("没有可设置的显卡，请刷新列表");return new HiveOcSettingsDialog(this,targets,card==null);}
  /// <summary>
  /// Does nothing while busy; any failure from building or applying the dialog is written to status
  /// and also shown in a message box.
  /// </summary>
  void OpenSettings(OcCard card){if(busy)return;try{using(var dialog=CreateSettingsDialog(card)){if(dialog.ShowDialog(FindForm())==DialogResult.OK)ApplyDialog(dialog);}}catch(Exception ex){Status(Bravato.Controller.UserText.Error(ex));LightMessageBox.Show(FindForm(),Bravato.Controller.UserText.Error(ex),"超频设置",MessageBoxButtons.OK,MessageBoxIcon.Information,MessageBoxDefaultButton.Button1);}}

  public void ValidateTargets(IEnumerable<OcCard> targets){
   var current=new HashSet<string>(cards.Select(c=>c.Identity));
   // Throws on the first target whose Identity is missing from the current cards, naming its Pci.
   foreach(var target in targets)if(!current.Contains(target.Identity))throw new ArgumentException("显卡已移除或换槽，请刷新后重新设置："+target.Pci);
  }
  /// <summary>
  /// Order matters: validate first, use PreparedCommands if the dialog has them, otherwise build
  /// them; preview returns before the busy check, and this method does not set busy itself.
  /// </summary>
  public void ApplyDialog(HiveOcSettingsDialog dialog){ValidateTargets(dialog.Targets);var commands=dialog.PreparedCommands??dialog.BuildCommands();if(Preview){Status("离线预览：参数校验通过，未下发。");return;}if(busy)throw new InvalidOperationException("上一项操作仍在执行，请稍后重试");Status("正在设置 "+dialog.Targets.Length+" 张显卡，完成后会显示结果。");Submit(commands);}
  public void LoadProfile(Dictionary<string,object> command){
   var profile=OcProfile.Parse(command);
   // Applies to every card when profile.All is set, otherwise only to cards whose Pci appears in
   // the profile.
   foreach(OcCard card in cards.Where(c=>profile.All||profile.Cards.ContainsKey(c.Pci))){
    var values=new Dictionary<string,int>(profile.Defaults);Dictionary<string,int> local;
    // Per-card values override defaults; for example defaults {core:1000} with an override
    // {core:1100} store core_plan=1100.
    if(profile.Cards.TryGetValue(card.Pci,out local))foreach(var item in local)values[item.Key]=item.Value;
    // A key whose "_target_source" text equals that fixed marker keeps its existing plan value.
    foreach(var item in values){if(OcData.Text(card.Info,item.Key+"_target_source")=="内核参数")continue;card.Info[item.Key+"_plan"]=item.Value;}
   }
   RebuildRows();Busy(busy);
  }
  /// <summary>
  /// The ToolTip is not in Controls, so it has to be disposed here explicitly.
  /// </summary>
  protected override void Dispose(bool disposing){ if(disposing)tips.Dispose(); base.Dispose(disposing);}
 }
}
