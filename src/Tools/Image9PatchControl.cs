/*
 * Loads a raster image, keeps its pixels as straight BGRA, and lets the user define how it
 * stretches, either as a 9-patch or as a plain image with four fixed margins. In 9-patch mode the
 * user paints one-pixel marker cells on the border in an editor bitmap. In plain mode the user
 * drags four guide lines. Both modes feed the same RustApi.RenderNinePatchSingle call, which
 * produces the scaled preview and the saved PNG. Load must succeed before editing, rendering or
 * saving does anything. The _sync flag stops the text-changed handlers from re-rendering while the
 * code itself rewrites the size and margin boxes.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
namespace JallaVo.Tools;

public partial class Image9PatchControl:JallaVo.Core.IThemeAwarePage{BitmapSource? _source;byte[] _pixels=System.Array.Empty<byte>();string _path="";bool _nine=true,_sync,_dragging,_paintValue;string? _dragEdge,_dragGuide;
/// <summary>
/// The editor starts in 9-patch mode and takes the current theme backdrop. SelectionRestore
/// receives a check for whether an image is loaded and RestoreLastSelection as its callback.
/// </summary>
public Image9PatchControl(){InitializeComponent();SetMode(true);ApplySystemTheme(Theme.IsDark);JallaVo.Core.SelectionRestore.Attach(this,()=>_source!=null,RestoreLastSelection);}
/// <summary>
/// Only the first remembered image is reopened.
/// </summary>
void RestoreLastSelection(){var p=JallaVo.Core.LastSelection.GetImages();if(p.Count>0)Load(p[0]);}

/// <summary>
/// Each marker array has one byte per interior border pixel, so top and bottom have width-2 entries
/// and left and right have height-2; nonzero means marked. _ratio is the content width over height
/// used by keep-ratio, and _editorZoom is editor pixels per source pixel.
/// </summary>
byte[] _top=System.Array.Empty<byte>(),_left=System.Array.Empty<byte>(),_bottom=System.Array.Empty<byte>(),_right=System.Array.Empty<byte>();double _ratio=1,_editorZoom=1;Color _backdrop=Theme.PreviewColor;bool _followTheme=true;
/// <summary>
/// The backdrop is painted into the editor bitmap itself, so changing it requires a RenderEditor
/// pass as well as new brushes.
/// </summary>
void ApplyBackdrop(Color c){_backdrop=c;BackdropDot.Background=new SolidColorBrush(c);if(EditorImage.Parent is System.Windows.Controls.Border eb)eb.Background=new SolidColorBrush(c);PreviewSurface.Background=new SolidColorBrush(c);RenderEditor();}
/// <summary>
/// Once the user picks a colour in OnBackdrop, _followTheme is false and theme switches no longer
/// replace the backdrop.
/// </summary>
public void ApplySystemTheme(bool isDark){if(_followTheme)ApplyBackdrop(Theme.PreviewColor);}
void OnPick(object s,RoutedEventArgs e){var d=new Microsoft.Win32.OpenFileDialog{Filter="图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tiff;*.webp",Title="选择点9图"};if(d.ShowDialog()==true)Load(d.FileName);}
void OnDragOver(object s,DragEventArgs e){e.Effects=e.Data.GetDataPresent(DataFormats.FileDrop)?DragDropEffects.Copy:DragDropEffects.None;e.Handled=true;}
/// <summary>
/// Only the first dropped file is loaded.
/// </summary>
void OnDrop(object s,DragEventArgs e){if(e.Data.GetDataPresent(DataFormats.FileDrop)&&e.Data.GetData(DataFormats.FileDrop)is string[] f&&f.Length>0)Load(f[0]);}
/// <summary>
/// OnLoad caching decodes everything before the stream is disposed. 3×3 is the smallest size with a
/// one-pixel border on every side plus one content pixel. _pixels must be set before Detect reads
/// it. The default target size is the content size, so a 50×30 image gives 48×28 and _ratio 48/28 ≈
/// 1.714. Without ".9.png" in the name the margins default to a quarter of each side, so that image
/// gets 12, 12, 7 and 7.
/// </summary>
internal void Load(string path){try{using var stream=File.OpenRead(path);var raw=BitmapFrame.Create(stream,BitmapCreateOptions.PreservePixelFormat,BitmapCacheOption.OnLoad);raw.Freeze();if(raw.PixelWidth<3||raw.PixelHeight<3){MessageBox.Show("图片至少需要 3×3 像素。","提示");return;}_source=raw;_path=path;_pixels=StraightBgra(raw);JallaVo.Core.LastSelection.SetImages(new[]{path});Detect();int cw=System.Math.Max(1,raw.PixelWidth-2),ch=System.Math.Max(1,raw.PixelHeight-2);_ratio=(double)cw/ch;_sync=true;WidthBox.Text=cw.ToString();HeightBox.Text=ch.ToString();_nine=path.EndsWith(".9.png",System.StringComparison.OrdinalIgnoreCase);if(!_nine){LeftBox.Text=(raw.PixelWidth/4).ToString();RightBox.Text=(raw.PixelWidth/4).ToString();TopBox.Text=(raw.PixelHeight/4).ToString();BottomBox.Text=(raw.PixelHeight/4).ToString();}_sync=false;SetMode(_nine);PickButtonText.Text="↻ 更换图片";FileInfo.Text=$"{Path.GetFileName(path)} · {raw.PixelWidth} × {raw.PixelHeight} px";SaveButton.IsEnabled=true;Render();}catch(System.Exception ex){MessageBox.Show("无法读取图片："+ex.Message,"提示");}}
/// <summary>
/// Converting to Bgra32 yields straight-alpha pixels from any source format, copied with a stride
/// of width×4 bytes.
/// </summary>
internal static byte[] StraightBgra(BitmapSource b){var output=new byte[b.PixelWidth*b.PixelHeight*4];var converted=new FormatConvertedBitmap(b,PixelFormats.Bgra32,null,0);converted.Freeze();converted.CopyPixels(output,b.PixelWidth*4,0);return output;}
/// <summary>
/// When RustApi finds no markers, the whole top and left rows count as stretchable and there is no
/// content padding.
/// </summary>
void Detect(){if(_source==null)return;int w=_source.PixelWidth,h=_source.PixelHeight;var m=RustApi.DetectMarkers(_pixels,w,h);if(m==null){_top=Fill(w-2);_left=Fill(h-2);_bottom=new byte[w-2];_right=new byte[h-2];}else{_top=m.Top;_left=m.Left;_bottom=m.Bottom;_right=m.Right;}UpdateMarkerInfo();}
/// <summary>
/// A negative count (never reached after the 3×3 check) gives an empty array rather than throwing.
/// </summary>
static byte[] Fill(int n)=>Enumerable.Repeat((byte)1,System.Math.Max(0,n)).ToArray();
/// <summary>
/// The mode is stored before the null check, so it is kept even when the named controls are not yet
/// available. Each call ends by refreshing the marker text, the editor and the preview.
/// </summary>
void SetMode(bool nine){_nine=nine;if(NineMode==null)return;NineMode.Style=(Style)FindResource(nine?"BtnPrimary":"BtnGhost");NormalMode.Style=(Style)FindResource(nine?"BtnGhost":"BtnPrimary");InsetTitle.Text=nine?"检测到的 9-Patch 标记":"普通图固定边距";Redetect.Visibility=nine?Visibility.Visible:Visibility.Collapsed;EditorCard.Visibility=Visibility.Visible;if(_source!=null)EditorHelp.Text=nine?"点击或拖动上/左边缘设置拉伸区域；下/右边缘设置内容内边距。绿色为拉伸，橙色为内边距。":"拖动蓝色虚线调整四边固定区域；也可直接填写下方的固定边距。";ModeTip.Text=nine?"上、左黑色标记决定拉伸区域；下、右黑色标记保留内容内边距。":"设定不参与拉伸的四条边，中部将自动拉伸。";UpdateMarkerInfo();RenderEditor();Render();}
void OnNineMode(object s,RoutedEventArgs e){SetMode(true);}
/// <summary>
/// Only for a real .9.png are the stretch marks turned into margins: Start and EndMargin of each
/// segment become the leading and trailing fixed sizes.
/// </summary>
void OnNormalMode(object s,RoutedEventArgs e){if(_source!=null&&_nine&&_path.EndsWith(".9.png",System.StringComparison.OrdinalIgnoreCase)){var h=JallaVo.Core.NinePatchUi.Seg(Bools(_top),_source.PixelWidth-2);var v=JallaVo.Core.NinePatchUi.Seg(Bools(_left),_source.PixelHeight-2);_sync=true;LeftBox.Text=h.Start.ToString();RightBox.Text=h.EndMargin.ToString();TopBox.Text=v.Start.ToString();BottomBox.Text=v.EndMargin.ToString();_sync=false;}SetMode(false);}
/// <summary>
/// Converts marker bytes to the bool form NinePatchUi.Seg takes; any nonzero byte counts as marked.
/// </summary>
static bool[] Bools(byte[] marks)=>marks.Select(m=>m!=0).ToArray();
void OnRedetect(object s,RoutedEventArgs e){Detect();Render();}
/// <summary>
/// Blank, non-numeric or negative text all read as 0.
/// </summary>
static int NonNegativeInt(System.Windows.Controls.TextBox b)=>int.TryParse(b.Text,out int v)?System.Math.Max(0,v):0;
void OnInsetChanged(object s,System.Windows.Controls.TextChangedEventArgs e){if(!_sync)Render();}
/// <summary>
/// With keep-ratio on, the other box is derived and clamped to at least 1. With _ratio 1.714,
/// typing width 96 sets height to round(96/1.714) = 56. A value below 1 leaves the partner box
/// unchanged and skips rendering.
/// </summary>
void OnTargetChanged(object s,System.Windows.Controls.TextChangedEventArgs e){if(_sync)return;if(KeepRatio.IsChecked!=true){Render();return;}var changed=s==WidthBox?WidthBox:HeightBox;if(NonNegativeInt(changed)<1)return;_sync=true;if(s==WidthBox)HeightBox.Text=System.Math.Max(1,System.Math.Round(NonNegativeInt(WidthBox)/_ratio)).ToString();else WidthBox.Text=System.Math.Max(1,System.Math.Round(NonNegativeInt(HeightBox)*_ratio)).ToString();_sync=false;Render();}
/// <summary>
/// RustApi returns premultiplied bytes, hence Pbgra32 at 96 DPI with a stride of width×4.
/// </summary>
static BitmapSource ToBitmap(RustApi.NpPixels px){var s=BitmapSource.Create(px.Width,px.Height,96,96,PixelFormats.Pbgra32,null,px.PremultipliedBgra,px.Width*4);s.Freeze();return s;}
/// <summary>
/// The preview passes false as the final flag, whereas OnSave passes _nine. Any render exception is
/// swallowed and the previous preview stays visible.
/// </summary>
void Render(){if(_source==null||WidthBox==null)return;int w=NonNegativeInt(WidthBox),h=NonNegativeInt(HeightBox);if(w<1||h<1)return;try{var r=RustApi.RenderNinePatchSingle(_pixels,_source.PixelWidth,_source.PixelHeight,_nine,_top,_left,_bottom,_right,NonNegativeInt(LeftBox),NonNegativeInt(RightBox),NonNegativeInt(TopBox),NonNegativeInt(BottomBox),w,h,false);if(r==null)return;Preview.Source=ToBitmap(r);EmptyPreview.Visibility=Visibility.Collapsed;PreviewInfo.Text=$"预览尺寸：{w} × {h} px";}catch{}}
/// <summary>
/// Reports how many cells are marked on each edge, not how many runs there are.
/// </summary>
void UpdateMarkerInfo(){if(MarkerInfo==null)return;MarkerInfo.Text=_source==null?"上传图片后将自动检测边缘标记。":$"拉伸：横向 {_top.Count(x=>x!=0)} px、纵向 {_left.Count(x=>x!=0)} px；"+$"内容内边距标记：底边 {_bottom.Count(x=>x!=0)} px、右边 {_right.Count(x=>x!=0)} px。";}
/// <summary>
/// The zoom fits the image into 320×300 editor pixels, capped at 8×, so 50×30 gives min(8, 6.4, 10)
/// = 6.4. In 9-patch mode every border cell is first painted black, then marked cells are overdrawn
/// green on top and left or orange on bottom and right. In plain mode a translucent wash covers
/// each fixed margin and a dashed line marks its inner edge.
/// </summary>
void RenderEditor(){if(_source==null||EditorImage==null)return;int w=_source.PixelWidth,h=_source.PixelHeight;_editorZoom=System.Math.Min(8,System.Math.Min(320.0/w,300.0/h));var dv=new DrawingVisual();using(var dc=dv.RenderOpen()){dc.DrawRectangle(new SolidColorBrush(_backdrop),null,new Rect(0,0,w*_editorZoom,h*_editorZoom));if(_nine){dc.DrawImage(_source,new Rect(_editorZoom,_editorZoom,(w-2)*_editorZoom,(h-2)*_editorZoom));PaintAllMarkers(dc,_top.Length,true,0,0,Colors.Black);PaintAllMarkers(dc,_left.Length,false,0,0,Colors.Black);PaintAllMarkers(dc,_bottom.Length,true,0,(h-1)*_editorZoom,Colors.Black);PaintAllMarkers(dc,_right.Length,false,(w-1)*_editorZoom,0,Colors.Black);PaintMarkers(dc,_top,true,0,0,Colors.LimeGreen);PaintMarkers(dc,_left,false,0,0,Colors.LimeGreen);PaintMarkers(dc,_bottom,true,0,(h-1)*_editorZoom,Colors.Orange);PaintMarkers(dc,_right,false,(w-1)*_editorZoom,0,Colors.Orange);}else{dc.DrawImage(_source,new Rect(0,0,w*_editorZoom,h*_editorZoom));var wash=new SolidColorBrush(Color.FromArgb(32,95,62,248));dc.DrawRectangle(wash,null,new Rect(0,0,NonNegativeInt(LeftBox)*_editorZoom,h*_editorZoom));dc.DrawRectangle(wash,null,new Rect((w-NonNegativeInt(RightBox))*_editorZoom,0,NonNegativeInt(RightBox)*_editorZoom,h*_editorZoom));dc.DrawRectangle(wash,null,new Rect(0,0,w*_editorZoom,NonNegativeInt(TopBox)*_editorZoom));dc.DrawRectangle(wash,null,new Rect(0,(h-NonNegativeInt(BottomBox))*_editorZoom,w*_editorZoom,NonNegativeInt(BottomBox)*_editorZoom));var dash=new Pen(new SolidColorBrush(Color.FromRgb(95,62,248)),2){DashStyle=DashStyles.Dash};dc.DrawLine(dash,new Point(NonNegativeInt(LeftBox)*_editorZoom,0),new Point(NonNegativeInt(LeftBox)*_editorZoom,h*_editorZoom));dc.DrawLine(dash,new Point((w-NonNegativeInt(RightBox))*_editorZoom,0),new Point((w-NonNegativeInt(RightBox))*_editorZoom,h*_editorZoom));dc.DrawLine(dash,new Point(0,NonNegativeInt(TopBox)*_editorZoom),new Point(w*_editorZoom,NonNegativeInt(TopBox)*_editorZoom));dc.DrawLine(dash,new Point(0,(h-NonNegativeInt(BottomBox))*_editorZoom),new Point(w*_editorZoom,(h-NonNegativeInt(BottomBox))*_editorZoom));}}
// Size is rounded up and held at least 1, so fractional zoom never produces an empty target.
var bmp=new RenderTargetBitmap(System.Math.Max(1,(int)System.Math.Ceiling(w*_editorZoom)),System.Math.Max(1,(int)System.Math.Ceiling(h*_editorZoom)),96,96,PixelFormats.Pbgra32);bmp.Render(dv);bmp.Freeze();EditorImage.Source=bmp;}
/// <summary>
/// Index i is drawn at cell i+1 because marker 0 lies next to the corner, and corner cells never
/// belong to an edge.
/// </summary>
void PaintMarkers(DrawingContext dc,byte[] marks,bool horizontal,double x,double y,Color color){var b=new SolidColorBrush(color);for(int i=0;i<marks.Length;i++)if(marks[i]!=0)dc.DrawRectangle(b,null,horizontal?new Rect((i+1)*_editorZoom,y,_editorZoom,_editorZoom):new Rect(x,(i+1)*_editorZoom,_editorZoom,_editorZoom));}
/// <summary>
/// Same layout as PaintMarkers but fills every cell regardless of value.
/// </summary>
void PaintAllMarkers(DrawingContext dc,int count,bool horizontal,double x,double y,Color color){var b=new SolidColorBrush(color);for(int i=0;i<count;i++)dc.DrawRectangle(b,null,horizontal?new Rect((i+1)*_editorZoom,y,_editorZoom,_editorZoom):new Rect(x,(i+1)*_editorZoom,_editorZoom,_editorZoom));}
/// <summary>
/// Only RGB is taken from the picked colour; the current alpha is kept.
/// </summary>
void OnBackdrop(object s,RoutedEventArgs e){var picked=JallaVo.Controls.ColorWheelDialog.Pick(Window.GetWindow(this),_backdrop);if(picked is not Color c)return;_followTheme=false;ApplyBackdrop(Color.FromArgb(_backdrop.A,c.R,c.G,c.B));}
(string Edge,int Index)? EditorCell(Point p){if(_source==null)return null;int w=_source.PixelWidth,h=_source.PixelHeight;int x=(int)(p.X/_editorZoom),y=(int)(p.Y/_editorZoom);if(y==0&&x>0&&x<w-1)return("top",x-1);if(x==0&&y>0&&y<h-1)return("left",y-1);if(y==h-1&&x>0&&x<w-1)return("bottom",x-1);if(x==w-1&&y>0&&y<h-1)return("right",y-1);return null;}
/// <summary>
/// Any edge name other than the first three maps to the right edge.
/// </summary>
byte[] MarksOf(string edge)=>edge switch{"top"=>_top,"left"=>_left,"bottom"=>_bottom,_=>_right};
/// <summary>
/// Indices outside the array are ignored rather than throwing.
/// </summary>
void SetMarker((string Edge,int Index) cell,bool value){var marks=MarksOf(cell.Edge);if(cell.Index>=0&&cell.Index<marks.Length)marks[cell.Index]=(byte)(value?1:0);}
/// <summary>
/// Returns the guide nearest the pointer, but only within 8 editor pixels. When none qualifies,
/// FirstOrDefault yields a default tuple whose name is null.
/// </summary>
string? HitGuide(Point p){if(_source==null)return null;double sw=_source.PixelWidth*_editorZoom,sh=_source.PixelHeight*_editorZoom;var guides=new[]{("left",NonNegativeInt(LeftBox)*_editorZoom,true),("right",sw-NonNegativeInt(RightBox)*_editorZoom,true),("top",NonNegativeInt(TopBox)*_editorZoom,false),("bottom",sh-NonNegativeInt(BottomBox)*_editorZoom,false)};return guides.OrderBy(g=>System.Math.Abs((g.Item3?p.X:p.Y)-g.Item2)).FirstOrDefault(g=>System.Math.Abs((g.Item3?p.X:p.Y)-g.Item2)<=8).Item1;}
/// <summary>
/// The pointer is rounded to the nearest pixel boundary. Each margin is clamped so at least one
/// pixel remains between opposite margins: with width 50 and right margin 12, left can reach at
/// most 37.
/// </summary>
void MoveGuide(string guide,Point p){if(_source==null)return;int w=_source.PixelWidth,h=_source.PixelHeight;int x=(int)System.Math.Round(p.X/_editorZoom),y=(int)System.Math.Round(p.Y/_editorZoom);_sync=true;if(guide=="left")LeftBox.Text=System.Math.Clamp(x,0,System.Math.Max(0,w-1-NonNegativeInt(RightBox))).ToString();else if(guide=="right")RightBox.Text=System.Math.Clamp(w-x,0,System.Math.Max(0,w-1-NonNegativeInt(LeftBox))).ToString();else if(guide=="top")TopBox.Text=System.Math.Clamp(y,0,System.Math.Max(0,h-1-NonNegativeInt(BottomBox))).ToString();else BottomBox.Text=System.Math.Clamp(h-y,0,System.Math.Max(0,h-1-NonNegativeInt(TopBox))).ToString();_sync=false;RenderEditor();Render();}
/// <summary>
/// The first cell decides the stroke: an unmarked cell starts painting and a marked one starts
/// erasing. The mouse is captured so the drag continues outside the image.
/// </summary>
void OnEditorMouseDown(object s,System.Windows.Input.MouseButtonEventArgs e){var p=e.GetPosition(EditorImage);if(!_nine){_dragGuide=HitGuide(p);if(_dragGuide==null)return;_dragging=true;EditorImage.CaptureMouse();return;}var cell=EditorCell(p);if(cell==null)return;_dragging=true;_dragEdge=cell.Value.Edge;var marks=MarksOf(cell.Value.Edge);_paintValue=cell.Value.Index<0||cell.Value.Index>=marks.Length||marks[cell.Value.Index]==0;SetMarker(cell.Value,_paintValue);EditorImage.CaptureMouse();UpdateMarkerInfo();RenderEditor();Render();}
/// <summary>
/// In plain mode, hovering shows a move cursor near a guide. Painting only continues along the edge
/// where the drag began.
/// </summary>
void OnEditorMouseMove(object s,System.Windows.Input.MouseEventArgs e){var p=e.GetPosition(EditorImage);if(!_nine&&!_dragging){EditorImage.Cursor=HitGuide(p)==null?System.Windows.Input.Cursors.Arrow:System.Windows.Input.Cursors.SizeAll;return;}if(!_dragging||e.LeftButton!=System.Windows.Input.MouseButtonState.Pressed)return;if(!_nine&&_dragGuide!=null){MoveGuide(_dragGuide,p);return;}var cell=EditorCell(p);if(cell==null||cell.Value.Edge!=_dragEdge)return;SetMarker(cell.Value,_paintValue);UpdateMarkerInfo();RenderEditor();Render();}
/// <summary>
/// Clears all drag state whichever mode started it.
/// </summary>
void OnEditorMouseUp(object s,System.Windows.Input.MouseButtonEventArgs e){_dragging=false;_dragEdge=null;_dragGuide=null;EditorImage.ReleaseMouseCapture();}
/// <summary>
/// The output size is validated before asking for a path. The default suffix follows the mode, and
/// the file is encoded as a single-frame PNG. Errors while rendering or writing are reported rather
/// than thrown.
/// </summary>
void OnSave(object s,RoutedEventArgs e){if(_source==null)return;int w=NonNegativeInt(WidthBox),h=NonNegativeInt(HeightBox);if(w<1||h<1){MessageBox.Show("请输入有效的输出尺寸。","提示");return;}string suffix=_nine?".9.png":".png";string? path=JallaVo.Core.ExportTarget.SinglePath(_path,Path.GetFileName(_path),suffix,"保存图片","PNG 图片|*.png");if(path==null)return;try{var r=RustApi.RenderNinePatchSingle(_pixels,_source.PixelWidth,_source.PixelHeight,_nine,_top,_left,_bottom,_right,NonNegativeInt(LeftBox),NonNegativeInt(RightBox),NonNegativeInt(TopBox),NonNegativeInt(BottomBox),w,h,_nine);if(r==null)return;var bmp=ToBitmap(r);var encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bmp));using var fs=File.Create(path);encoder.Save(fs);}catch(System.Exception ex){MessageBox.Show("保存失败："+ex.Message,"提示");}}
/// <summary>
/// Forces a layout pass right after loading so the page is measured and arranged with the new
/// image.
/// </summary>
internal void PrepareForSnapshot(string path){Load(path);UpdateLayout();}
/// <summary>
/// _sync suppresses re-renders while the boxes are cleared. The closing SetMode(true) refreshes the
/// help text, and its render calls return early because _source is null.
/// </summary>
void ResetPage(){_source=null;_pixels=System.Array.Empty<byte>();_path="";_top=_left=_bottom=_right=System.Array.Empty<byte>();_nine=true;EditorImage.Source=null;Preview.Source=null;EmptyPreview.Visibility=Visibility.Visible;PreviewInfo.Text="";FileInfo.Text="请上传图片后开始编辑";PickButtonText.Text="＋ 上传图片";SaveButton.IsEnabled=false;_sync=true;WidthBox.Text="";HeightBox.Text="";LeftBox.Text="0";RightBox.Text="0";TopBox.Text="0";BottomBox.Text="0";_sync=false;SetMode(true);}
}
