/*
 * Shows a borderless, always-on-top dark strip with a station name in gold above a white caption.
 * It stays out of the taskbar and does not take focus. OnPaint draws whatever Station and Caption
 * hold at paint time.
 */
using System; using System.Drawing; using System.Drawing.Text; using System.Windows.Forms;
 internal sealed class RadioSubtitleOverlay:Form{ internal static readonly Color Gold=Color.FromArgb(220,184,100); internal string Caption="",Station="";internal double Fade=1;
  internal RadioSubtitleOverlay(){FormBorderStyle=FormBorderStyle.None;ShowInTaskbar=false;TopMost=true;BackColor=Color.FromArgb(24,24,24);DoubleBuffered=true;Font=new Font("Segoe UI",12);Padding=new Padding(18,10,18,10);}
  /// <summary>
  /// Returning true lets the strip appear without taking focus from the active window.
  /// </summary>
  protected override bool ShowWithoutActivation{get{return true;}}
  /// <summary>
  /// WS_EX_NOACTIVATE, WS_EX_TOOLWINDOW and WS_EX_TRANSPARENT with WS_EX_LAYERED keep the strip from
  /// activating, keep it off Alt+Tab and let mouse clicks pass through it.
  /// </summary>
  protected override CreateParams CreateParams{get{var p=base.CreateParams;p.ExStyle|=0x08000000|0x00000080|0x00000020|0x00080000;return p;}}
  /// <summary>
  /// Station is drawn in a 19 px band at the top and the caption in a 58 px box below it, both
  /// inset 18 px on each side to match Padding. A caption too long for its box is cut at a word
  /// with an ellipsis.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);e.Graphics.TextRenderingHint=TextRenderingHint.ClearTypeGridFit;using(var stationFont=new Font("Segoe UI",9,FontStyle.Bold))using(var goldBrush=new SolidBrush(Gold))e.Graphics.DrawString(Station,stationFont,goldBrush,new RectangleF(18,8,ClientSize.Width-36,19));using(var textBrush=new SolidBrush(Color.White))using(var format=new StringFormat{Trimming=StringTrimming.EllipsisWord})e.Graphics.DrawString(Caption,Font,textBrush,new RectangleF(18,29,ClientSize.Width-36,58),format);}
 }
