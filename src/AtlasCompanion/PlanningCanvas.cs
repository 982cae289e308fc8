/*
 * Draws a planning map on top of MapCanvas. It shows airways between known fixes, SID and STAR
 * procedures, fixes, airports, the dashed enroute route and the selected point, then a legend
 * strip along the bottom. Each paint rebuilds two hit lists with the screen positions it actually
 * drew. A left click that barely moved is tested against those lists, points first and then
 * procedure segments, and raises PointSelected or ProcedureSelected.
 */
using System; using System.Collections.Generic; using System.Drawing; using System.Drawing.Drawing2D; using System.Globalization; using System.Windows.Forms;
namespace AtlasCompanion {
 internal sealed class PlanningCanvas:MapCanvas{
  internal List<PlanPoint>Fixes=new List<PlanPoint>(),Airports=new List<PlanPoint>(),Enroute=new List<PlanPoint>();
  internal List<PlanProcedure>Procedures=new List<PlanProcedure>();internal PlanProcedure Sid,Star;internal PlanPoint Selected;
  internal object[]Airways=new object[0];internal string HighlightAirway="";internal bool ShowFixes=true,ShowAirways=true,ShowSids=true,ShowStars=true;
  internal Action<PlanPoint>PointSelected;internal Action<PlanProcedure>ProcedureSelected;
  /// <summary>
  /// Screen positions are recorded during the last OnPaint, so clicks are tested only against what
  /// was actually drawn on the most recent paint.
  /// </summary>
  readonly List<Tuple<PointF,PlanPoint>>pointHits=new List<Tuple<PointF,PlanPoint>>();
  readonly List<Tuple<PointF,PointF,PlanProcedure>>lineHits=new List<Tuple<PointF,PointF,PlanProcedure>>();Point down;
  internal PlanningCanvas(){PlanningMode=true;Follow=false;AccessibleName="Planning map. Pan and zoom; select a fix or procedure to inspect it.";}
  static Geo GeoOf(PlanPoint p){return new Geo{Lat=p.Lat,Lon=p.Lon,Name=p.RouteName};}
  /// <summary>
  /// Points outside the width, above y 35 or inside the bottom 28 px legend strip are neither drawn
  /// nor added to the hit list, so they cannot be clicked.
  /// </summary>
  void DrawPoint(Graphics g,PlanPoint p,Color color,bool label,bool airport=false){ var a=PointOf(GeoOf(p)); if(a.X<0||a.X>Width||a.Y<35||a.Y>Height-28) return;
    ChartSymbols.Point(g,a,airport?"AIRPORT":p.Kind,color); if(label)ChartSymbols.Label(g,p.RouteName,Font,color,a.X+8,a.Y-17); pointHits.Add(Tuple.Create(a,p)); }
  /// <summary>
  /// Unselected procedures use alpha 80 and a 1 px pen. The selected one is opaque, 3 px wide and
  /// has its points drawn with labels. Every segment drawn becomes a clickable line.
  /// </summary>
  void DrawProcedure(Graphics g,PlanProcedure p,bool selected){ var color=p.Kind=="SID"?ChartSymbols.Sid:ChartSymbols.Star; if(!selected)color=Color.FromArgb(80,color);
    using(var pen=new Pen(color,selected?3:1)) foreach(var seg in p.Segments()) for(int i=1;i<seg.Count;i++){ var a=PointOf(seg[i-1]),b=PointOf(seg[i]);g.DrawLine(pen,a,b);lineHits.Add(Tuple.Create(a,b,p)); }
    if(selected) foreach(var pt in p.Points) DrawPoint(g,pt,color,true);}
  protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;pointHits.Clear();lineHits.Clear();
    // Fix ids map to fixes, and a later fix with the same id replaces an earlier one; airway ends
    // not found here are skipped.
    if(ShowAirways){ var fixes=new Dictionary<string,PlanPoint>();foreach(var f in Fixes)fixes[f.Id]=f;var drawn=new HashSet<string>();
      // The key orders the two ends ordinally, so V1 from A to B and V1 from B to A both give
      // V1:A:B and are drawn once.
      foreach(var a in Airways){var name=Data.Str(a,"airway");var from=Data.Str(a,"from");var to=Data.Str(a,"to");var key=name+":"+(string.CompareOrdinal(from,to)<0?from+":"+to:to+":"+from);
        if(!drawn.Add(key)||!fixes.TryGetValue(from,out PlanPoint f0)||!fixes.TryGetValue(to,out PlanPoint f1))continue;
        var a0=PointOf(GeoOf(f0));var a1=PointOf(GeoOf(f1));bool hot=name==HighlightAirway;bool ok=Data.Str(a,"status")=="AVAILABLE";
        using(var pen=new Pen(hot?ChartSymbols.Selected:ChartSymbols.Airway,hot?3f:1f)){if(!ok)pen.DashStyle=DashStyle.Dot;g.DrawLine(pen,a0,a1);}
        // A label appears for the highlighted airway or above scale 900. The distance needs scale
        // above 500 and the lower limit needs scale above 1200, so a highlighted airway at scale
        // 400 shows only its name.
        if(hot||MapScale>900){var lbl=name;var dist=Data.Number(Data.Get(a,"distance_nm"));if(dist.HasValue&&MapScale>500)lbl+=" · "+dist.Value.ToString("0.0",CultureInfo.InvariantCulture)+" NM";
          // With reference STD the lower limit becomes a flight level, so 24000 gives FL 240;
          // otherwise it is feet followed by the reference.
          var lower=Data.Number(Data.Get(a,"lower_ft"));if(lower.HasValue&&MapScale>1200){var r=Data.Str(a,"lower_reference");lbl+=" · "+(r=="STD"?"FL "+(lower.Value/100).ToString("000"):lower.Value.ToString("0")+" ft "+r);}
          ChartSymbols.Label(g,lbl,Font,hot?ChartSymbols.Selected:ChartSymbols.Airway,(a0.X+a1.X)/2,(a0.Y+a1.Y)/2);}}}
    // The current Sid and Star are left out here and drawn highlighted later, on top of the faint
    // procedures.
    foreach(var p in Procedures) if((p.Kind=="SID"?ShowSids:ShowStars)&&p!=Sid&&p!=Star)DrawProcedure(g,p,false);
    if(ShowFixes)foreach(var p in Fixes)DrawPoint(g,p,Color.FromArgb(89,105,122),MapScale>1200);
    foreach(var p in Airports)DrawPoint(g,p,Brand.Ink,MapScale>100,true);
    using(var route=new Pen(ChartSymbols.Route,2){DashStyle=DashStyle.Dash})for(int i=1;i<Enroute.Count;i++)g.DrawLine(route,PointOf(GeoOf(Enroute[i-1])),PointOf(GeoOf(Enroute[i])));
    if(Sid!=null&&ShowSids)DrawProcedure(g,Sid,true);if(Star!=null&&ShowStars)DrawProcedure(g,Star,true);foreach(var p in Enroute)DrawPoint(g,p,ChartSymbols.Route,true);
    // The selected point is redrawn last with an 18 px ring so it sits above everything else.
    if(Selected!=null){DrawPoint(g,Selected,Brand.Ink,true);var sp=PointOf(GeoOf(Selected));using(var pen=new Pen(Brand.Ink,2))g.DrawEllipse(pen,sp.X-9,sp.Y-9,18,18);}
    using(var legend=new SolidBrush(Color.White))g.FillRectangle(legend,0,Height-28,Width,28);g.DrawString("SID: teal · STAR: purple · Airway: blue · Selected: amber",Font,Brushes.Black,8,Height-23);}
  protected override void OnMouseDown(MouseEventArgs e){down=e.Location;base.OnMouseDown(e);}
  /// <summary>
  /// Only a left release within 5 px (horizontal plus vertical) of the press counts as a click; a
  /// longer move is treated as a pan and selects nothing.
  /// </summary>
  protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(e.Button!=MouseButtons.Left||Math.Abs(e.X-down.X)+Math.Abs(e.Y-down.Y)>5)return;
    // Points are searched from last drawn to first, so the point painted on top wins. A point
    // within 9 px each way takes priority over any procedure line.
    for(int i=pointHits.Count-1;i>=0;i--){var h=pointHits[i];if(Math.Abs(e.X-h.Item1.X)<9&&Math.Abs(e.Y-h.Item1.Y)<9){Selected=h.Item2;Invalidate();if(PointSelected!=null)PointSelected(Selected);return;}}
    // Segments with a squared length under 1 are skipped, which keeps the division below off zero.
    for(int i=lineHits.Count-1;i>=0;i--){var h=lineHits[i];double dx=h.Item2.X-h.Item1.X,dy=h.Item2.Y-h.Item1.Y;double len=dx*dx+dy*dy;if(len<1)continue;
      // u projects the click onto the segment, clamped to 0..1 so the nearest point stays on the
      // segment. For (0,0)-(10,0) and a click at (15,3), u clamps to 1 and the squared distance is
      // 25+9=34, which is under 49 (7 px), so it hits.
      double u=Math.Max(0,Math.Min(1,((e.X-h.Item1.X)*dx+(e.Y-h.Item1.Y)*dy)/len));double fx=h.Item1.X+u*dx-e.X,fy=h.Item1.Y+u*dy-e.Y;
      if(fx*fx+fy*fy<49){if(ProcedureSelected!=null)ProcedureSelected(h.Item3);return;}}}
 }}
