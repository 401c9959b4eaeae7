using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Raldabex;

internal sealed class DashboardCanvas : Control {
 /// <summary>
 /// Plain fields with no change notification, so a new frame or mode only shows at the next paint.
 /// </summary>
 internal AcFrame? Frame; internal bool Compact; internal int DashboardMode; // 0 GT3,1 Endurance,2 Minimal
 internal int MaxRpm = 10000; internal string OfflineReason = "En attente d'une session Assetto Corsa";
 /// <summary>
 /// Double buffering avoids flicker on frequent repaints. ResizeRedraw is needed because every
 /// coordinate scales with the control size.
 /// </summary>
 internal DashboardCanvas(){ DoubleBuffered=true; ResizeRedraw=true; BackColor=Color.FromArgb(7,10,16); ForeColor=White;}
 static readonly Color Orange=Color.FromArgb(255,125,10), White=Color.FromArgb(246,249,253), Dim=Color.FromArgb(146,163,180);
 /// <summary>
 /// Fills the whole control with the gradient first, so even a tiny control gets a background.
 /// Content is skipped below 50 pixels in either direction. Drawing then works in a fixed design
 /// space 1200 units wide and 440 (compact) or 670 (large) units tall, stretched to the control.
 /// Example: a large layout at 600×335 scales by 0.5 on both axes.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e){ base.OnPaint(e); var g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias; g.InterpolationMode=InterpolationMode.HighQualityBicubic; g.TextRenderingHint=System.Drawing.Text.TextRenderingHint.AntiAliasGridFit; var full=new RectangleF(0,0,Width,Height); using(var bg=new LinearGradientBrush(full,Color.FromArgb(6,10,17),Color.FromArgb(18,24,35),LinearGradientMode.ForwardDiagonal))g.FillRectangle(bg,full); if(Width<50||Height<50)return; float design=Compact?440f:670f; g.ScaleTransform(Width/1200f,Height/design); if(Compact)PaintCompact(g);else PaintLarge(g); }

 /// <summary>
 /// The border pen is mostly transparent (alpha 95). The highlight line is inset 21 units from each
 /// side so it stays inside the 20-unit corner radius.
 /// </summary>
 static void Card(Graphics g,float x,float y,float w,float h,Color border){ var r=new RectangleF(x,y,w,h); using(var b=new LinearGradientBrush(r,Color.FromArgb(25,33,46),Color.FromArgb(11,15,23),LinearGradientMode.Vertical))HudGdi.FillRoundedRectangleSafe(g,b,r,20); using(var p=new Pen(Color.FromArgb(95,border),1.5f))HudGdi.DrawRoundedRectangleSafe(g,p,r,20); using(var gp=new Pen(Color.FromArgb(65,185,203,225),1))g.DrawLine(gp,x+21,y+2,x+w-21,y+2);}
 /// <summary>
 /// Builds and disposes a new font and brush on every call. Sizes are in pixels of the scaled
 /// design space, not points.
 /// </summary>
 static void Print(Graphics g,string value,float x,float y,float size,Color c,bool bold=false){using(var br=new SolidBrush(c))using(var f=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular,GraphicsUnit.Pixel))g.DrawString(value,f,br,x,y);}
 /// <summary>
 /// The value is clamped to 0..1 before it becomes a fill width. Fills under one unit are skipped,
 /// which also keeps a zero-width rectangle away from the gradient brush constructor, which rejects
 /// it.
 /// </summary>
 static void Meter(Graphics g,float x,float y,float w,float h,float value,Color color){using(var back=new SolidBrush(Color.FromArgb(40,48,59)))HudGdi.FillRoundedRectangleSafe(g,back,new RectangleF(x,y,w,h),4);float vw=Math.Clamp(value,0,1)*w;if(vw<1)return;using(var fill=new LinearGradientBrush(new RectangleF(x,y,vw,h),Color.FromArgb(195,color),color,LinearGradientMode.Vertical))HudGdi.FillRoundedRectangleSafe(g,fill,new RectangleF(x,y,vw,h),4);}
 /// <summary>
 /// Maps a position from 0 to 1 onto five colour bands with cut points 0.4, 0.66, 0.84 and 0.96.
 /// For example, 0.7 falls in the third band, and anything from 0.96 up is white.
 /// </summary>
 static Color Segment(float x)=>x<.4f?Color.FromArgb(40,247,143):x<.66f?Color.FromArgb(247,227,51):x<.84f?Color.FromArgb(255,142,31):x<.96f?Color.FromArgb(255,60,72):Color.White;
 /// <summary>
 /// Passes Segment as the colour function, so each LED's colour depends on its position along the
 /// bank.
 /// </summary>
 static void ShiftStrip(Graphics g,float x,float y,float w,float h,float ratio)=>KcPhysicalLed.DrawBank(g,new RectangleF(x,y,w,h),ratio,30,Segment,3);

 /// <summary>
 /// A frame counts as live only if it is under 6 seconds old. Otherwise f is null and every reading
 /// falls back to zero. MaxRpm is floored at 1000 so a zero or tiny limit cannot blow up the ratio.
 /// Example: 7500 rpm with MaxRpm 10000 gives 0.75.
 /// </summary>
 void PaintLarge(Graphics g){bool live=Frame!=null&&DateTimeOffset.UtcNow-Frame.Timestamp<TimeSpan.FromSeconds(6);var f=live?Frame:null;float kmh=Math.Max(0,f?.SpeedKmh??0),fuel=Math.Max(0,f?.Fuel??0);int rpm=f?.Rpm??0,gear=f?.Gear??0;float rpmRatio=Math.Clamp(rpm/(float)Math.Max(1000,MaxRpm),0,1);
 // Track and car names come from Frame rather than f, so the last known names stay on screen after
 // the data goes stale.
 using(var strip=new Pen(Orange,5))g.DrawLine(strip,18,6,1182,6);Print(g,"KC / RALDABEX.APPS",35,24,23,Orange,true);Print(g,DashboardMode==1?"ENDURANCE TELEMETRY":DashboardMode==2?"MINIMAL RACE DISPLAY":"GT3 DIGITAL CLUSTER",36,64,13,Dim,true);Print(g,live?"●  ASSETTO CORSA • LIVE":"○  EN ATTENTE DE SESSION",923,31,14,live?Color.FromArgb(40,237,139):Dim,true);Print(g,Frame?.Track??"Circuit en attente",36,101,25,White,true);Print(g,Frame?.Car??"Voiture en attente",37,133,16,Dim,false);
 Card(g,28,177,1144,356,Orange);Card(g,44,194,317,320,Color.FromArgb(70,93,120));Card(g,376,194,293,320,Orange);Card(g,683,194,471,320,Color.FromArgb(80,100,128));
 Print(g,"SPEED",69,216,17,Dim,true);Print(g,$"{kmh:0}",57,250,124,White,true);Print(g,"KM/H",251,416,20,Orange,true);
 // Negative gears show as R and zero as N. Any other value is printed as is.
 Print(g,"GEAR",400,216,17,Dim,true);Print(g,gear<0?"R":gear==0?"N":gear.ToString(),445,246,165,Orange,true);
 Print(g,"ENGINE  /  RPM",709,216,16,Dim,true);Print(g,$"{rpm:N0}",707,252,68,White,true);Print(g,$"LIMIT SCALE  {MaxRpm:N0}",711,339,13,Dim,true);ShiftStrip(g,709,370,418,36,rpmRatio);
 Print(g,"THROTTLE",712,430,14,Dim,true);Print(g,"BRAKE",943,430,14,Dim,true);Meter(g,711,466,189,15,f?.Throttle??0,Color.FromArgb(49,241,130));Meter(g,943,466,181,15,f?.Brake??0,Color.FromArgb(255,72,86));Print(g,$"{(f?.Throttle??0)*100:0}%",715,486,13,White,true);Print(g,$"{(f?.Brake??0)*100:0}%",948,486,13,White,true);
 // Steering is converted from radians to degrees with a forced sign. For example, 0.5 rad gives
 // "+29°". Minimal mode (2) replaces the fuel and steering cards with a single label.
 if(DashboardMode!=2){Card(g,28,547,560,105,Color.FromArgb(63,78,102));Card(g,601,547,571,105,Color.FromArgb(63,78,102));Print(g,"FUEL",49,562,14,Dim,true);Print(g,$"{fuel:0.0} L",49,583,40,White,true);Print(g,"STEERING",623,562,14,Dim,true);Print(g,$"{(f?.Steering??0)*180/Math.PI:+0;-0;0}°",625,585,33,White,true);Print(g,"LOCAL  •  NO SERVER REQUIRED",890,630,11,Orange,true);}else Print(g,"KC  /  PURE RACE MODE",40,574,17,Orange,true);
 // The reason text only appears while no live frame is available.
 if(!live)Print(g,OfflineReason,30,655,11,Dim);
}
 /// <summary>
 /// Uses the same 6-second freshness rule as the large layout. Values again fall back to zero when
 /// the frame is stale.
 /// </summary>
 void PaintCompact(Graphics g){bool live=Frame!=null&&DateTimeOffset.UtcNow-Frame.Timestamp<TimeSpan.FromSeconds(6);var f=live?Frame:null;using(var strip=new Pen(Orange,5))g.DrawLine(strip,0,5,1200,5);
 Print(g,"KC / RALDABEX.APPS     RACE DISPLAY",22,20,22,Orange,true);Print(g,live?"● LIVE":"○ STANDBY",1050,23,14,live?Color.FromArgb(40,237,139):Dim,true);
 Card(g,20,75,460,298,Color.FromArgb(58,78,103));Card(g,496,75,183,298,Orange);Card(g,695,75,487,298,Color.FromArgb(58,78,103));
 // The RPM ratio uses the same 1000 floor on MaxRpm as the large layout, so both layouts light the
 // strip identically.
 Print(g,"SPEED",41,91,17,Dim,true);Print(g,$"{Math.Max(0,f?.SpeedKmh??0):0}",34,132,137,White,true);Print(g,"KM/H",335,321,19,Orange,true);Print(g,"GEAR",513,92,17,Dim,true);int gear=f?.Gear??0;Print(g,gear<0?"R":gear==0?"N":gear.ToString(),532,125,148,Orange,true);Print(g,"ENGINE RPM",714,97,15,Dim,true);int rpm=f?.Rpm??0;Print(g,$"{rpm:N0}",715,133,69,White,true);ShiftStrip(g,711,236,448,39,Math.Clamp(rpm/(float)Math.Max(1000,MaxRpm),0,1));Print(g,$"THROTTLE  {(f?.Throttle??0)*100:0}%     BRAKE  {(f?.Brake??0)*100:0}%",711,310,16,White,true);
 // Falls back to a fixed label when there has never been a frame.
 Print(g,Frame?.Car??"ASSETTO CORSA",24,395,17,Dim,true);}
}

/// <summary>
/// Rows appear in the order recorder.History(100) returns them. Start times are converted to local
/// time, and durations in seconds are shown as hh:mm:ss. The grid is added before the label so the
/// top-docked label claims its strip first and the fill-docked grid takes the rest.
/// </summary>
internal sealed class LocalHistoryWindow : Form { internal LocalHistoryWindow(LocalSessionRecorder recorder){ Text="RALDABEX.APPS — Mes sessions locales (non officielles)"; BackColor=Color.FromArgb(18,18,20); ForeColor=Color.White; ClientSize=new Size(1050,480); var note=new Label{Text="HISTORIQUE LOCAL  •  AUCUN RECORD KC OFFICIEL",Dock=DockStyle.Top,Height=52,TextAlign=ContentAlignment.MiddleLeft,Font=new Font("Segoe UI",12,FontStyle.Bold),ForeColor=Color.DarkOrange}; var grid=new DataGridView{Dock=DockStyle.Fill,ReadOnly=true,AllowUserToAddRows=false,AllowUserToDeleteRows=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,RowHeadersVisible=false,BackgroundColor=Color.FromArgb(18,18,20),ForeColor=Color.White,EnableHeadersVisualStyles=false,ColumnHeadersHeight=36,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false}; grid.DefaultCellStyle.BackColor=Color.FromArgb(27,27,30);grid.DefaultCellStyle.ForeColor=Color.White;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(119,61,0);grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(42,42,45);grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White; grid.Columns.Add("date","Date");grid.Columns.Add("track","Circuit");grid.Columns.Add("car","Voiture");grid.Columns.Add("time","Durée");grid.Columns.Add("distance","Distance");grid.Columns.Add("speed","Vitesse max");grid.Columns.Add("rpm","Régime max"); foreach(var session in recorder.History(100)){var span=TimeSpan.FromSeconds(session.DurationSeconds);grid.Rows.Add(session.StartedAt.ToLocalTime().ToString("dd/MM/yyyy HH:mm"),session.Track,session.Car,span.ToString(@"hh\:mm\:ss"),$"{session.DistanceKm:F2} km",$"{session.PeakSpeedKmh:F0} km/h",$"{session.PeakRpm:N0}");} Controls.Add(grid);Controls.Add(note);} }
