/*
 * Gives WinForms forms a flat, light frame and menu look by handling raw Win32 non-client
 * messages. LightMenuRenderer paints tool strips and menus in LightStyle colors. LightWindowFrame
 * serves one form: Handle takes over hit testing, hover tracking and frame painting for a
 * LightForm with OriginalChrome, and returns true once it has set the message result. After reads
 * the result of default processing and repaints the frame in the other cases. Before and the hot,
 * hotChanged and active fields carry mouse and activation state into Draw, which renders the
 * caption into a cached bitmap and copies it, with the border, into the window DC.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Bravato.Ui {
  internal sealed class LightMenuRenderer : ToolStripProfessionalRenderer {
    public LightMenuRenderer() { RoundedEdges = false; }
    protected override void OnRenderToolStripBackground(ToolStripRenderEventArgs e) { e.Graphics.Clear(LightStyle.Surface); }
    /// <summary>
    /// Left empty so no shaded image margin is drawn beside the menu items.
    /// </summary>
    protected override void OnRenderImageMargin(ToolStripRenderEventArgs e) { }
    protected override void OnRenderToolStripBorder(ToolStripRenderEventArgs e) { LightStyle.Frame(e.Graphics, new Rectangle(Point.Empty, e.ToolStrip.Size), false); }
    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e) {
      // Only enabled selected items get the highlight, which leaves one pixel free at each side.
      if(e.Item.Selected && e.Item.Enabled) using(SolidBrush brush=new SolidBrush(LightStyle.Hot)) e.Graphics.FillRectangle(brush,new Rectangle(1,0,e.Item.Width-2,e.Item.Height));
    }
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor=e.Item.Enabled?LightStyle.Ink:LightStyle.Muted; base.OnRenderItemText(e); }
    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e) { using(Pen pen=new Pen(LightStyle.Border)) e.Graphics.DrawLine(pen,4,e.Item.Height/2,e.Item.Width-5,e.Item.Height/2); }
    protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e) { e.ArrowColor=e.Item.Enabled?LightStyle.Ink:LightStyle.Muted; base.OnRenderArrow(e); }
  }

  internal sealed class LightWindowFrame {
    private readonly Form form;
    /// <summary>
    /// active follows the WParam of activation messages and picks the title color. painting stops
    /// After from starting a redraw while Draw runs. hotChanged is set by Before for the current
    /// mouse message.
    /// </summary>
    private bool active=true,painting,hotChanged;
    /// <summary>
    /// The caption bitmap is reused between paints, recreated only when the window width or caption
    /// height changes, and disposed with the form.
    /// </summary>
    private Bitmap caption;
    /// <summary>
    /// Holds the hit-test code last reported under the mouse in the non-client area; it is 0 after
    /// the mouse leaves.
    /// </summary>
    private int hot;
    public LightWindowFrame(Form owner) { form=owner; form.Disposed+=delegate { if(caption!=null) caption.Dispose(); caption=null; }; }
    private LightForm Light { get { return form as LightForm; } }
    private bool Original { get { return Light!=null && Light.OriginalChrome; } }
    /// <summary>
    /// Window-relative rectangle for the caption menu text, starting 80 scaled pixels from the
    /// right edge.
    /// </summary>
    private Rectangle MenuBounds { get { return new Rectangle(form.Width-UiDpi.Px(80),UiDpi.Px(4),UiDpi.Px(28),UiDpi.Px(15)); } }
    public bool Handle(ref Message message) {
      // Returns false for any form that is not a LightForm with OriginalChrome, or that has no
      // border, so the caller handles the message as usual.
      if(!Original || form.FormBorderStyle==FormBorderStyle.None) return false;
      // On non-client mouse move and leave, state is updated and the frame is redrawn only when
      // the hovered part changed; a zero result marks the message handled.
      if(message.Msg==0xA0 || message.Msg==0x2A2) {
        Before(ref message);
        if(hotChanged) {
          IntPtr dc=GetWindowDC(form.Handle);
          if(dc!=IntPtr.Zero) try { Draw(dc); } finally { ReleaseDC(form.Handle,dc); }
        }
        message.Result=IntPtr.Zero;
        return true;
      }
      // For the painting and activation messages the frame is drawn here and a result of 1 is
      // returned, so default non-client painting does not run.
      if(message.Msg==0x85 || message.Msg==0x86 || message.Msg==0xAE || message.Msg==0xAF) {
        if(message.Msg==0x86) active=message.WParam!=IntPtr.Zero;
        IntPtr dc=GetWindowDC(form.Handle);
        if(dc!=IntPtr.Zero) try { Draw(dc); } finally { ReleaseDC(form.Handle,dc); }
        message.Result=new IntPtr(1);
        return true;
      }
      if(message.Msg==0x84) {
        NativeRect origin;
        GetWindowRect(form.Handle,out origin);
        long raw=message.LParam.ToInt64();
        // LParam packs screen coordinates as two signed 16-bit values. The short casts keep
        // negative coordinates on monitors left of or above the primary one.
        int x=unchecked((short)(raw&0xffff)),y=unchecked((short)((raw>>16)&0xffff));
        // MenuBounds is window-relative, so the point is first shifted by the window's top-left
        // corner.
        if(Light.CaptionMenu!=null && MenuBounds.Contains(x-origin.Left,y-origin.Top)) { message.Result=new IntPtr(HTMENU); return true; }
        // The 0x33F query fills title-bar states and screen rectangles indexed by the TITLEBAR_
        // constants. The arrays need 6 entries to match the marshaled layout.
        TitleInfo info=new TitleInfo { Size=Marshal.SizeOf(typeof(TitleInfo)),States=new int[6],Rects=new NativeRect[6] };
        SendMessage(form.Handle,0x33F,IntPtr.Zero,ref info);
        int[] order=new int[] { TITLEBAR_CLOSEBUTTON,TITLEBAR_MAXBUTTON,TITLEBAR_MINBUTTON };
        foreach(int part in order) {
          if((info.States[part]&STATE_INVISIBLE)!=0 || !info.Rects[part].Bounds.Contains(x,y)) continue;
          bool enabled=(info.States[part]&STATE_DISABLED)==0 &&
            ((part!=TITLEBAR_MINBUTTON) || form.MinimizeBox) &&
            ((part!=TITLEBAR_MAXBUTTON) || form.MaximizeBox);
          // A disabled button, or one turned off through MinimizeBox or MaximizeBox, reports
          // caption, so pressing it acts on the title bar instead. For example, with MinimizeBox
          // false the min rectangle returns HTCAPTION.
          message.Result=new IntPtr(!enabled?HTCAPTION:(part==TITLEBAR_CLOSEBUTTON?HTCLOSE:(part==TITLEBAR_MAXBUTTON?HTMAXBUTTON:HTMINBUTTON)));
          return true;
        }
      }
      // The private HTMENU code from the hit test comes back as WParam of the button-down message.
      // The menu then opens at the top of the client area, 74 scaled pixels from its right edge.
      if(message.Msg==0x0A1 && message.WParam.ToInt32()==HTMENU) { Light.CaptionMenu.Show(form.PointToScreen(new Point(form.ClientSize.Width-UiDpi.Px(74),0))); message.Result=IntPtr.Zero; return true; }
      return false;
    }
    /// <summary>
    /// Sets the DWM non-client rendering policy to 1. A missing dwmapi or entry point is ignored,
    /// so creation continues without it.
    /// </summary>
    public void Created() { try { int value=1; DwmSetWindowAttribute(form.Handle,DWMWA_NCRENDERING_POLICY,ref value,4); } catch(DllNotFoundException) { } catch(EntryPointNotFoundException) { } }
    public void Before(ref Message message) {
      if(message.Msg==0x86) active=message.WParam!=IntPtr.Zero;
      hotChanged=false;
      if(message.Msg==0xA0) {
        // For mouse move, WParam is the hit-test code under the cursor.
        int value=message.WParam.ToInt32();
        hotChanged=hot!=value;
        hot=value;
        if(hotChanged) {
          // Leave tracking is re-armed each time the hovered part changes, so a later non-client
          // leave message resets hot to 0.
          MouseTrack track=new MouseTrack { Size=Marshal.SizeOf(typeof(MouseTrack)),Flags=TME_LEAVE|TME_NONCLIENT,Window=form.Handle };
          TrackMouseEvent(ref track);
        }
      }
      if(message.Msg==0x2A2) { hotChanged=hot!=0; hot=0; }
    }
    public void After(ref Message message) {
      if(form.FormBorderStyle==FormBorderStyle.None || !form.IsHandleCreated || painting) return;
      // Default button codes become caption, so in this mode only the enabled buttons matched in
      // Handle act as buttons. No painting follows.
      if(Original && message.Msg==0x84){ int code=message.Result.ToInt32(); if(code==HTMINBUTTON || code==HTMAXBUTTON || code==HTCLOSE) message.Result=new IntPtr(HTCAPTION); return; }
      // When a DC arrives in WParam, the frame is drawn into that DC instead of the window DC.
      if(message.Msg==0x317 && message.WParam!=IntPtr.Zero) { Draw(message.WParam); return; }
      if((message.Msg==0xA0 || message.Msg==0x2A2) && !hotChanged) return;
      // Redraws only after paint, activation, mouse, text and size messages.
      if((message.Msg!=0x85 && message.Msg!=0x86 && message.Msg!=0xA0 && message.Msg!=0x2A2 && message.Msg!=0x0C && message.Msg!=0x05)) return;
      IntPtr dc=GetWindowDC(form.Handle);
      if(dc==IntPtr.Zero) return;
      try { Draw(dc); } finally { ReleaseDC(form.Handle,dc); }
    }
    private void Draw(IntPtr dc) {
      NativeRect bounds;
      if(!GetWindowRect(form.Handle,out bounds)) return;
      int width=bounds.Right-bounds.Left,height=bounds.Bottom-bounds.Top;
      if(width<1 || height<1) return;
      // The client origin converted to window coordinates; its Y is the caption height, top border
      // included.
      Point client=form.PointToScreen(Point.Empty); client.Offset(-bounds.Left,-bounds.Top);
      int captionBottom=client.Y;
      // Skips drawing when the client area starts at the window top or more than 100 scaled pixels
      // below it.
      if(captionBottom<1 || captionBottom>UiDpi.Px(100)) return;
      painting=true;
      try {
        if(caption==null || caption.Width!=width || caption.Height!=captionBottom) {
          if(caption!=null) caption.Dispose();
          caption=new Bitmap(width,captionBottom,System.Drawing.Imaging.PixelFormat.Format32bppRgb);
        }
        using(Graphics graphics=Graphics.FromImage(caption)) {
          graphics.Clear(LightStyle.Surface);
          using(Pen pen=new Pen(LightStyle.Border)) { graphics.DrawLine(pen,0,0,width-1,0); graphics.DrawLine(pen,0,0,0,captionBottom); graphics.DrawLine(pen,width-1,0,width-1,captionBottom); }
          TitleInfo info=new TitleInfo { Size=Marshal.SizeOf(typeof(TitleInfo)),States=new int[6],Rects=new NativeRect[6] };
          SendMessage(form.Handle,0x33F,IntPtr.Zero,ref info);
          // right marks where title text must end. It is pulled left past the menu and each
          // visible button, keeping a 4-pixel gap.
          int right=width-8;
          bool tool=form.FormBorderStyle==FormBorderStyle.FixedToolWindow || form.FormBorderStyle==FormBorderStyle.SizableToolWindow;
          if(Original && Light.CaptionMenu!=null) {
            Rectangle menu=MenuBounds; TextRenderer.DrawText(graphics,"菜单",form.Font,menu,LightStyle.Ink,TextFormatFlags.NoPadding|TextFormatFlags.VerticalCenter);
            if(hot==HTMENU) LightStyle.Frame(graphics,menu,true); right=menu.Left-4;
          }
          for(int part=TITLEBAR_MINBUTTON; part<=TITLEBAR_CLOSEBUTTON; part++) {
            if(part==TITLEBAR_HELPBUTTON) continue;
            // Button rectangles arrive in screen coordinates and are shifted into window
            // coordinates; buttons below the caption are skipped.
            Rectangle button=info.Rects[part].Bounds; button.Offset(-bounds.Left,-bounds.Top);
            if((info.States[part]&STATE_INVISIBLE)!=0 || button.Width<1 || button.Height<1 || button.Top>=captionBottom) continue;
            right=Math.Min(right,button.Left-4);
            int code=part==TITLEBAR_CLOSEBUTTON?HTCLOSE:(part==TITLEBAR_MAXBUTTON?HTMAXBUTTON:HTMINBUTTON);
            bool enabled=(info.States[part]&STATE_DISABLED)==0 && ((part!=TITLEBAR_MINBUTTON) || form.MinimizeBox) && ((part!=TITLEBAR_MAXBUTTON) || form.MaximizeBox);
            string stem=part==TITLEBAR_CLOSEBUTTON?"close":(part==TITLEBAR_MAXBUTTON?(form.WindowState==FormWindowState.Maximized?"restore":"max"):"min");
            // The hot image is used only when the button is enabled and hot equals its code; if
            // the asset is missing, nothing is drawn.
            Image icon=LightStyle.Asset("caption-"+stem+"-"+(enabled && hot==code?"hot":"normal"));
            if(icon!=null) {
              // The icon is centered in the button: a 20-pixel icon in a 30-pixel button starts at
              // button.Left+5.
              int iw=UiDpi.NativePx(icon.Width),ih=UiDpi.NativePx(icon.Height);
              graphics.DrawImage(icon,new Rectangle(button.Left+(button.Width-iw)/2,button.Top+(button.Height-ih)/2,iw,ih));
            }
          }
          {
            // The left margin is fixed at 7 in original mode; otherwise it follows the client's
            // left edge plus 3, with a minimum of 6.
            int left=Original?7:Math.Max(6,client.X+3);
            if(form.ShowIcon && form.Icon!=null && !tool && form.FormBorderStyle!=FormBorderStyle.FixedDialog) {
              int size=Original?UiDpi.NativePx(20):UiDpi.Px(16);
              graphics.DrawIcon(form.Icon,new Rectangle(left,Math.Max(1,(captionBottom-size)/2),size,size));
              left+=size+UiDpi.Px(1);
            }
            // The form font is cloned so the using block disposes only the copy. NoPrefix shows &
            // literally, EndEllipsis trims long titles, and the color dims when inactive.
            using(Font font=Original?new Font("宋体",UiDpi.NativePx(16),FontStyle.Bold,GraphicsUnit.Pixel):(Font)form.Font.Clone())
            TextRenderer.DrawText(graphics,form.Text,font,new Rectangle(left,1,Math.Max(0,right-left),Math.Max(0,captionBottom-2)),active?LightStyle.Ink:LightStyle.GrayText,LightStyle.Surface,TextFormatFlags.NoPadding|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix);
          }
        }
        using(Graphics graphics=Graphics.FromHdc(dc)) {
          var state=graphics.Save();
          // Excluding the client rectangle keeps the form's contents from being painted over; the
          // fills cover the left, right and bottom strips below the caption.
          graphics.ExcludeClip(new Rectangle(client,form.ClientSize));
          using(SolidBrush brush=new SolidBrush(LightStyle.Surface)) {
            graphics.FillRectangle(brush,0,captionBottom,Math.Max(0,client.X),Math.Max(0,height-captionBottom));
            graphics.FillRectangle(brush,client.X+form.ClientSize.Width,captionBottom,Math.Max(0,width-client.X-form.ClientSize.Width),Math.Max(0,height-captionBottom));
            graphics.FillRectangle(brush,0,captionBottom+form.ClientSize.Height,width,Math.Max(0,height-captionBottom-form.ClientSize.Height));
          }
          using(Pen pen=new Pen(LightStyle.Border)) { graphics.DrawLine(pen,0,captionBottom,0,height-1); graphics.DrawLine(pen,width-1,captionBottom,width-1,height-1); graphics.DrawLine(pen,0,height-1,width-1,height-1); }
          // The caption bitmap is copied last, over the top strip, and then the clip state is
          // restored.
          graphics.DrawImageUnscaled(caption,0,0);
          graphics.Restore(state);
        }
      } finally { painting=false; }
    }
    /// <summary>
    /// HTMENU is a private code, distinct from the other hit-test codes used here.
    /// </summary>
    private const int HTMENU=1001,HTCAPTION=2,HTMINBUTTON=8,HTMAXBUTTON=9,HTCLOSE=20;
    /// <summary>
    /// Indices into the States and Rects arrays of TitleInfo.
    /// </summary>
    private const int TITLEBAR_MINBUTTON=2,TITLEBAR_MAXBUTTON=3,TITLEBAR_HELPBUTTON=4,TITLEBAR_CLOSEBUTTON=5;
    private const int STATE_DISABLED=0x00000001,STATE_INVISIBLE=0x00008000;
    private const uint TME_LEAVE=0x00000002,TME_NONCLIENT=0x00000010;
    private const int DWMWA_NCRENDERING_POLICY=2;
    [StructLayout(LayoutKind.Sequential)] private struct NativeRect { public int Left,Top,Right,Bottom; public Rectangle Bounds { get { return Rectangle.FromLTRB(Left,Top,Right,Bottom); } } }
    [StructLayout(LayoutKind.Sequential)] private struct MouseTrack { public int Size; public uint Flags; public IntPtr Window; public uint HoverTime; }
    /// <summary>
    /// The field order must match the native title-bar info layout, and Size is set before each
    /// query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct TitleInfo { public int Size; public NativeRect Title; [MarshalAs(UnmanagedType.ByValArray,SizeConst=6)] public int[] States; [MarshalAs(UnmanagedType.ByValArray,SizeConst=6)] public NativeRect[] Rects; }
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window,out NativeRect rectangle);
    [DllImport("user32.dll")] private static extern IntPtr GetWindowDC(IntPtr window);
    [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr window,IntPtr dc);
    [DllImport("user32.dll",CharSet=CharSet.Unicode)] private static extern IntPtr SendMessage(IntPtr window,int message,IntPtr wParam,ref TitleInfo info);
    [DllImport("user32.dll")] private static extern bool TrackMouseEvent(ref MouseTrack track);
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window,int attribute,ref int value,int size);
  }
}
