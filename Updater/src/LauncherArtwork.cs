/*
 * Paints a themed scene bitmap from an embedded resource and hosts controls that make themselves
 * look transparent by redrawing the slice of that scene lying under them. Because CrestButton and
 * ArtworkLabel cast Parent to LauncherArtwork, they must sit directly on it. DownloadMeter values
 * run from 0 to 1000 and are shown as whole percents.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

sealed class LauncherArtwork:Control{
	internal static readonly Color Ink=Color.FromArgb(80,53,27);
	internal static readonly Color Cream=Color.FromArgb(249,227,184);
	readonly Bitmap scene;
	readonly bool darkButtonText;
	internal readonly bool IsHuman;
	internal Action<Graphics> PaintOverlay;
	internal LauncherArtwork(string theme){
		DoubleBuffered=true;TabStop=false;AccessibleName="Lineage II C4 Classic";
		// Human and Ivory take Ink button text and the other themes take Cream; only Human draws
		// the pointed plate in DrawButtonCaption.
		darkButtonText=theme=="Human"||theme=="Ivory";IsHuman=theme=="Human";
		// Copying into a new Bitmap lets the resource stream and source image be disposed here,
		// since an image from FromStream needs its stream kept open.
		using(Stream resource=InstallFiles.Resource(theme))using(Image source=Image.FromStream(resource))scene=new Bitmap(source);
	}
	/// <summary>
	/// Scales the scene to size and turns each row's runs of pixels with alpha of at least 42 into
	/// one-pixel-high rectangles; the scan goes to x equal to Width so a run touching the right
	/// edge is still closed. Solid pixels at x 3 to 5 give the rectangle (3,y,3,1). The caller owns
	/// the returned Region.
	/// </summary>
	internal Region MakeSilhouette(Size size){
		using(Bitmap mask=new Bitmap(size.Width,size.Height)){
			using(Graphics graphics=Graphics.FromImage(mask))
			using(GraphicsPath path=new GraphicsPath(FillMode.Winding)){
				graphics.DrawImage(scene,new Rectangle(Point.Empty,size));
				for(int y=0;y<mask.Height;y++){int start=-1;for(int x=0;x<=mask.Width;x++){bool solid=x<mask.Width&&mask.GetPixel(x,y).A>=42;
					if(solid&&start<0)start=x;if(!solid&&start>=0){path.AddRectangle(new Rectangle(start,y,x-start,1));start=-1;}}}
				return new Region(path);}
		}
	}
	protected override void OnPaintBackground(PaintEventArgs e){DrawScene(e.Graphics);}
	protected override void OnPaint(PaintEventArgs e){if(PaintOverlay!=null)PaintOverlay(e.Graphics);}
	internal void DrawScene(Graphics graphics){
		graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
		graphics.DrawImage(scene,ClientRectangle);
	}
	/// <summary>
	/// Draws the whole scene shifted by the child's position, so a child at (100,50) draws it at
	/// (-100,-50) and shows exactly the pixels beneath it in its own coordinates.
	/// </summary>
	internal void DrawBehind(Graphics graphics,Control child){
		graphics.InterpolationMode=InterpolationMode.HighQualityBicubic;
		graphics.DrawImage(scene,new Rectangle(-child.Left,-child.Top,Width,Height));
	}
	internal Color ButtonTextColor{get{return darkButtonText?Ink:Cream;}}
	internal void DrawProgressCaption(Graphics graphics,Rectangle current,Rectangle overall,int currentValue,int overallValue){
		// Layout is sized for a 1536-pixel width; at 768 the scale is 0.5, so each badge is 27 by
		// 16 pixels placed 5 right of and 5 above the bar's top-right corner.
		float scale=Width/1536f;
		foreach(var plate in new[]{Tuple.Create(current,currentValue),Tuple.Create(overall,overallValue)}){
			Rectangle bounds=plate.Item1;
			Rectangle target=new Rectangle(bounds.Right+(int)(10*scale),bounds.Top-(int)(10*scale),(int)(54*scale),(int)(33*scale));
			graphics.DrawImage(scene,target,1108,600,54,24,GraphicsUnit.Pixel);
			using(Font font=new Font("Georgia",Math.Max(8,20*scale),GraphicsUnit.Pixel))
			using(StringFormat center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
				graphics.DrawString((plate.Item2/10).ToString()+"%",font,Brushes.Ivory,target,center);
		}
	}
	internal void DrawButtonCaption(Graphics graphics,Rectangle button,Rectangle caption){
		if(IsHuman){
			using(LinearGradientBrush brush=new LinearGradientBrush(caption,Color.FromArgb(184,205,219),Color.FromArgb(130,157,179),LinearGradientMode.Vertical))
			using(GraphicsPath fill=new GraphicsPath()){	//	A pointed-ended plate rather than a rectangular widget.
				// The ends point inward by a third of the height, so a 30-pixel caption has
				// 10-pixel sleeves.
				int sleeve=caption.Height/3;
				fill.AddPolygon(new[]{new Point(caption.Left,caption.Top+caption.Height/2),new Point(caption.Left+sleeve,caption.Top),
					new Point(caption.Right-sleeve,caption.Top),new Point(caption.Right,caption.Top+caption.Height/2),
					new Point(caption.Right-sleeve,caption.Bottom),new Point(caption.Left+sleeve,caption.Bottom)});
				graphics.FillPath(brush,fill);
			}
			return;
		}
		// Otherwise a thin strip of the scene is stretched over the caption; the caption is in
		// button coordinates, so adding button.X converts it to parent coordinates before scaling
		// to scene pixels.
		float scaleX=(float)scene.Width/Width,scaleY=(float)scene.Height/Height;
		graphics.DrawImage(scene,caption,(button.X+caption.X)*scaleX,(button.Y+button.Height*.21f)*scaleY,
			caption.Width*scaleX,Math.Max(1,button.Height*.04f*scaleY),GraphicsUnit.Pixel);
	}
	protected override void Dispose(bool disposing){if(disposing)scene.Dispose();base.Dispose(disposing);}
}

/// <summary>
/// Only the background and focus cue are drawn unless Text is "Try again", which adds a caption
/// plate and text.
/// </summary>
sealed class CrestButton:Button{
	internal CrestButton(){
		Text=AccessibleName="Start";SetStyle(ControlStyles.UserPaint|ControlStyles.SupportsTransparentBackColor|
			ControlStyles.OptimizedDoubleBuffer,true);BackColor=Color.Transparent;FlatStyle=FlatStyle.Flat;Cursor=Cursors.Hand;
	}
	protected override void OnPaintBackground(PaintEventArgs e){((LauncherArtwork)Parent).DrawBehind(e.Graphics,this);}
	protected override void OnPaint(PaintEventArgs e){
		DrawFace(e.Graphics);
		if(Focused&&ShowFocusCues)ControlPaint.DrawFocusRectangle(e.Graphics,Rectangle.Inflate(ClientRectangle,-6,-6));
	}
	internal void DrawFace(Graphics graphics){
		if(Text=="Try again")
		{
			// A 150 by 40 button gets the caption (25,10,100,20).
			Rectangle caption=new Rectangle(Width/6,Height/4,Width*2/3,Height/2);
			LauncherArtwork art=(LauncherArtwork)Parent;
			art.DrawButtonCaption(graphics,Bounds,caption);
			using(SolidBrush text=new SolidBrush(art.ButtonTextColor))
			using(StringFormat center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center})
				graphics.DrawString(Text,Font,text,caption,center);
		}
	}
}

sealed class ArtworkLabel:Label{
	protected override void OnPaintBackground(PaintEventArgs e){((LauncherArtwork)Parent).DrawBehind(e.Graphics,this);}
}

sealed class DownloadMeter:Control{
	internal bool LightTrack;
	int value;
	/// <summary>
	/// Setting Value invalidates the parent rather than only the meter.
	/// </summary>
	internal int Value{get{return value;}set{this.value=value;if(Parent!=null)Parent.Invalidate();}}
	internal Color FillColor=Color.FromArgb(140,153,74);
	internal bool ShowInlinePercentage=true;
	internal DownloadMeter(string name){SetStyle(ControlStyles.SupportsTransparentBackColor,true);BackColor=Color.Transparent;
		AccessibleName=name;AccessibleRole=AccessibleRole.ProgressBar;DoubleBuffered=true;}
	protected override void OnPaint(PaintEventArgs e){DrawMeter(e.Graphics);}
	/// <summary>
	/// Width 300 at value 475 fills 142 pixels, by integer division.
	/// </summary>
	internal void DrawMeter(Graphics g){
		using(LinearGradientBrush track=new LinearGradientBrush(ClientRectangle,
			LightTrack?Color.FromArgb(161,130,83):Color.FromArgb(21,19,22),LightTrack?Color.FromArgb(244,226,188):Color.FromArgb(56,49,46),LinearGradientMode.Vertical))
			g.FillRectangle(track,ClientRectangle);
		if(value>0){
			using(LinearGradientBrush fill=new LinearGradientBrush(ClientRectangle,ControlPaint.Light(FillColor),ControlPaint.Dark(FillColor),LinearGradientMode.Vertical))
				g.FillRectangle(fill,0,0,Width*value/1000,Height);
		}
		if(!ShowInlinePercentage)return;
		using(Font font=new Font(SystemFonts.CaptionFont.FontFamily,Math.Max(7,Height*.75f),GraphicsUnit.Pixel))
		using(SolidBrush text=new SolidBrush(LightTrack?LauncherArtwork.Ink:Color.White))
		using(StringFormat center=new StringFormat{Alignment=StringAlignment.Center,LineAlignment=StringAlignment.Center}){
			g.DrawString((value/10).ToString()+"%",font,text,ClientRectangle,center);
		}
	}

}
