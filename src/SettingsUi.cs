/*
 * Applies a shared navy and blue color scheme to WinForms controls, builds a few styled widgets,
 * and renders a form's tabs at simulated scales to PNG files. Action, Tabs, Grid and Paths each
 * style or create controls on their own. CaptureScaledTabs walks the whole control tree through
 * Descendants and requires exactly one TabControl and a keyboard route. It then rescales fonts,
 * tab headers and grid rows step by step and draws every tab at each step. The steps are
 * cumulative, so the form is scaled by the ratio to the previous step rather than by the absolute
 * factor.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TorvaRix.DeskTop {
 internal static class SettingsUi {
  /// <summary>
  /// Palette used by every helper: Blue marks selected or primary elements, Navy the unselected
  /// tabs and column headers, and Body the alternating grid rows.
  /// </summary>
  internal static readonly Color Navy=Color.FromArgb(16,28,48),Blue=Color.FromArgb(23,105,210),Cyan=Color.FromArgb(24,199,217),
  Body=Color.FromArgb(244,247,251),Ink=Color.FromArgb(23,37,60),Border=Color.FromArgb(229,235,243);
  internal static Button Action(string text,Action action,bool primary=false){
   // The width is the measured text plus 40 pixels, never below 88. Text measuring 70 gives 110,
   // and text measuring 30 gives 88. The font is disposed once the text is measured.
   int width;using(var f=new Font("맑은 고딕",9.5f))width=Math.Max(88,TextRenderer.MeasureText(text,f).Width+40);
   var b=new Button{Text=text,AutoSize=false,Size=new Size(width,34),FlatStyle=FlatStyle.Flat,BackColor=primary?Blue:Color.White,ForeColor=primary?Color.White:Ink,Margin=new Padding(4),Padding=new Padding(6,0,6,0),UseVisualStyleBackColor=false};
   // The handler runs the given action on each click.
   b.FlatAppearance.BorderColor=Border;b.Click+=delegate{action();};return b;
  }
  internal static void Tabs(TabControl tabs){
   // Owner drawing with fixed 164x40 headers hands all tab painting to the DrawItem handler below;
   // without it the palette would not apply to the tabs.
   tabs.DrawMode=TabDrawMode.OwnerDrawFixed;tabs.SizeMode=TabSizeMode.Fixed;tabs.ItemSize=new Size(164,40);
   // The selected tab gets a Blue fill, white bold text and a 2-pixel Cyan underline inset 8
   // pixels from each side; the others get a Navy fill with pale text.
   tabs.DrawItem+=delegate(object s,DrawItemEventArgs e){bool on=e.Index==tabs.SelectedIndex;var r=e.Bounds;using(var bg=new SolidBrush(on?Blue:Navy))e.Graphics.FillRectangle(bg,r);
    using(var f=new Font(tabs.Font,FontStyle.Bold))TextRenderer.DrawText(e.Graphics,tabs.TabPages[e.Index].Text,f,r,on?Color.White:Color.FromArgb(185,201,224),TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);
    if(on)using(var p=new Pen(Cyan,2))e.Graphics.DrawLine(p,r.Left+8,r.Bottom-2,r.Right-8,r.Bottom-2);
    // The focus rectangle, inset 5 pixels, is drawn only on the selected tab and only while the
    // control has focus.
    if(on&&tabs.Focused)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(r,-5,-5),Color.White,Blue);};
  }
  internal static void Grid(DataGridView grid){
   // Header visual styles must be off, or the themed renderer ignores the Navy header color.
   grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Navy;grid.ColumnHeadersDefaultCellStyle.ForeColor=Color.White;
   grid.ColumnHeadersHeight=34;grid.RowTemplate.Height=40;grid.DefaultCellStyle.ForeColor=Ink;grid.DefaultCellStyle.SelectionBackColor=Blue;
   grid.DefaultCellStyle.SelectionForeColor=Color.White;grid.AlternatingRowsDefaultCellStyle.BackColor=Body;grid.GridColor=Border;
   grid.DefaultCellStyle.Padding=new Padding(4,0,4,0);
   grid.ScrollBars=ScrollBars.Both;
  }
  /// <summary>
  /// Entries are label/value pairs. Entry 2k is the label in row k and entry 2k+1 its read-only
  /// value, and each row is 36 pixels tall. For example, Paths("A","x","B","y") gives 2 rows and a
  /// height of 72.
  /// </summary>
  internal static TableLayoutPanel Paths(params string[] entries){var t=new TableLayoutPanel{Dock=DockStyle.Top,Height=(entries.Length/2)*36,ColumnCount=2,RowCount=entries.Length/2};
   t.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,110));t.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   for(int i=0;i<entries.Length;i+=2){t.RowStyles.Add(new RowStyle(SizeType.Absolute,36));
    t.Controls.Add(new Label{Text=entries[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleLeft},0,i/2);
    t.Controls.Add(new TextBox{Text=entries[i+1],ReadOnly=true,Dock=DockStyle.Fill,BackColor=Color.White,ForeColor=Ink,Margin=new Padding(4,6,4,6)},1,i/2);}
   return t;}
  /// <summary>
  /// Depth-first and pre-order: each child is yielded before its own descendants, and the parent
  /// itself is never yielded.
  /// </summary>
  static IEnumerable<Control> Descendants(Control parent){
   foreach(Control child in parent.Controls){yield return child;foreach(Control descendant in Descendants(child))yield return descendant;}
  }
  internal static void CaptureScaledTabs(Form form,string output,string prefix){
   // Single throws unless the form holds exactly one TabControl.
   var tabs=Descendants(form).OfType<TabControl>().Single();
   // Capture stops before any scaling if the form has no CancelButton or the tab order reaches no
   // control.
   if(form.CancelButton==null||!form.SelectNextControl(null,true,true,true,true))
    throw new Exception("Keyboard navigation/close route missing");
   // The form is added so its own font is rescaled too. Original fonts are kept once, so each step
   // scales from them instead of compounding.
   var controls=Descendants(form).Concat(new Control[]{form}).ToArray();
   var originalFonts=controls.Select(c=>c.Font).ToArray();
   float previous=1f;
   foreach(float scale in new[]{1f,1.25f,1.5f}){
    // Scale takes the ratio to the previous step: 1.25 after 1, then 1.5/1.25 = 1.2, so the form
    // ends at 1.5 times its starting size.
    if(scale!=1f){form.Scale(new SizeF(scale/previous,scale/previous));
    for(int i=0;i<controls.Length;i++)controls[i].Font=new Font(originalFonts[i].FontFamily,originalFonts[i].Size*scale,originalFonts[i].Style);
    tabs.ItemSize=new Size((int)(164*scale),(int)(40*scale));}
    foreach(var grid in Descendants(form).OfType<DataGridView>()){
     // Grid heights are set at every step from the base values of 34 and 40, giving 51 and 60 at
     // 150%. Existing rows are resized as well as the row template.
     grid.ColumnHeadersHeight=(int)(34*scale);grid.RowTemplate.Height=(int)(40*scale);
     foreach(DataGridViewRow row in grid.Rows)row.Height=(int)(40*scale);
    }
    // Each tab is selected and laid out, and DoEvents lets pending paints run before the form is
    // drawn. Files are named by tab index and percent, for example prefix-tab-2-scale-125.png.
    for(int t=0;t<tabs.TabCount;t++){tabs.SelectedIndex=t;form.PerformLayout();Application.DoEvents();
     using(var bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,form.Size));
     bitmap.Save(System.IO.Path.Combine(output,prefix+"-tab-"+t+"-scale-"+(int)(scale*100)+".png"));}
    }
    previous=scale;
   }
   // The note records that the captures come from a control and font scaling simulation.
   System.IO.File.WriteAllText(System.IO.Path.Combine(output,"scale-validation.txt"),"Captured 100/125/150% control and font scaling simulation. Not an OS DPI or per-monitor transition test.\r\nNo wallpaper/icon apply invoked.");
  }
 }
}
