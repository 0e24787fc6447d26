using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Milenex {
 // The password field's eye: open while the password is hidden, crossed out while it is shown.
 sealed class EyeButton : Button {
  internal bool Hidden=true;
  protected override void OnPaint(PaintEventArgs e){
   e.Graphics.Clear(BackColor);e.Graphics.SmoothingMode=SmoothingMode.AntiAlias;
   float w=Math.Min(Width,Height*1.4f)-12,h=w*0.55f,x=(Width-w)/2,y=(Height-h)/2;
   using(var pen=new Pen(ForeColor,2)){
    using(var eye=new GraphicsPath()){eye.AddBezier(x,y+h/2,x+w/4,y-h/6,x+w*3/4,y-h/6,x+w,y+h/2);eye.AddBezier(x+w,y+h/2,x+w*3/4,y+h*7/6,x+w/4,y+h*7/6,x,y+h/2);e.Graphics.DrawPath(pen,eye);}
    e.Graphics.DrawEllipse(pen,x+w/2-h/4,y+h/4,h/2,h/2);
    if(!Hidden)e.Graphics.DrawLine(pen,x+2,y+h+2,x+w-2,y-2);
   }
  }
 }
}
