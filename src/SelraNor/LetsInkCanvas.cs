/*
 * Provides an image-annotation surface built on InkCanvas: freehand pen strokes, rectangles drawn
 * by dragging, text typed into a floating editor, deletion of strokes or text boxes by selecting
 * them, undo/redo, zoom, and export of the base image with every annotation as a PNG file or to
 * the clipboard. The mouse overrides track a normalized drag rectangle in selectionRegion, a
 * per-frame rendering callback resizes the preview rectangle, and on release the rectangle becomes
 * a stroke or the editor takes focus. Every edit pushes a code onto UndoTypeList plus its item
 * onto a matching list (0 added stroke, 1 removed stroke, 3 added text box, 4 removed text box),
 * and Undo and Redo pop the newest code and move the item between paired lists. The Scale setter
 * rescales content through ReDraw and reapplies thickness, while SavePic divides by Scale to
 * render at the image's own size. OnLoaded must have run before drawing, and ResetCanvas clears
 * everything and runs it again.
 */
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using CommunityToolkit.Mvvm.Messaging;
using System.Globalization;
using FormattedText = System.Windows.Media.FormattedText;
using Color = System.Windows.Media.Color;
using Brush = System.Windows.Media.Brush;
using Point = System.Windows.Point;
using Brushes = System.Windows.Media.Brushes;
using Matrix = System.Windows.Media.Matrix;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using Path = System.IO.Path;

namespace SelraNor {
    /// <summary>
    /// Owner is dereferenced in the error handlers and after a save, so it is expected to be
    /// assigned before the canvas loads or exports.
    /// </summary>
    internal class LetsInkCanvas : InkCanvas {
        /// <summary>
        /// Passed to SetMode. DrawNone, DrawAPen, DrawASquare, DrawAWord and Eraser select a tool.
        /// Undo and Redo act at once without changing the stored tool. OK, Copy, Repost and
        /// PostEditedPhoto are stored and trigger SavePic, which routes its output by the stored
        /// value. Grab and DefaultMode have no case in SetMode and do nothing.
        /// </summary>
        public enum DrawType {
            DrawNone,
            DrawAPen = 3,
            DrawASquare,
            DrawAWord,
            Eraser,
            Undo = 9,
            Redo,
            Grab,
            OK,            //입력
            Copy,
            Repost,       // 클립보드에 이미지 등록
            PostEditedPhoto,    // 채팅방 공유
            DefaultMode = 99
        }
        /// <summary>
        /// Default colour for ink, the preview rectangle and text, parsed once from an ARGB hex
        /// string and shared by every instance.
        /// </summary>
        private static Color DefaultColor = (Color)ColorConverter.ConvertFromString("#FFc70000");
        private static Brush DefaultBrush = new SolidColorBrush(DefaultColor);
        /// <summary>
        /// Base pen width and rectangle outline thickness. SetWidth adds 1 for "Normal" (3) or 2
        /// for "Thickness" (4) before applying zoom.
        /// </summary>
        private static double LineThickness = 2;
        /// <summary>
        /// Base editor font size. SetWidth adds 2 for "Normal" (18) or 4 for "Thickness" (20) in
        /// word mode.
        /// </summary>
        private static double TextFontSize = 16;

        /// <summary>
        /// Receives results and failures: Hide after a load or reset error, ErrCancel after an
        /// undo, redo or save error, and PostToChatBox, RepostPic or SendPicture after a file is
        /// written.
        /// </summary>
        public DrawCanvas Owner = null;

        /// <summary>
        /// Preview shown only while dragging in square mode. OnCompositionTargetRendering sizes it
        /// each frame, and DrawSquare collapses it and sets it to zero size after committing the
        /// real stroke.
        /// </summary>
        public readonly Rectangle RtSquare;
        /// <summary>
        /// Normalized drag rectangle in canvas coordinates. Rect.Empty means no drag has passed the
        /// system drag threshold since the last press, and OnMouseLeftButtonDown uses a non-empty
        /// value to tell that a square or text is still pending.
        /// </summary>
        private Rect selectionRegion = Rect.Empty;
        /// <summary>
        /// Non-null only between a left press on this canvas and its release. OnMouseMove clears it
        /// when the button is up, so moving the mouse without a press never grows the region.
        /// </summary>
        private Point? selectionStartPoint = null;
        private Point? selectionEndPoint = null;

        /// <summary>
        /// Current tool. It also decides where SavePic sends its output, so it keeps an output
        /// value after an export until SetMode chooses a tool again.
        /// </summary>
        private DrawType drawtype = DrawType.DrawNone;

        private StrokeCollection RemoveStack = new StrokeCollection();

        /// <summary>
        /// Base image SavePic uses only when OriBmp and OriSource are both null, drawn at
        /// Width/Scale by Height/Scale.
        /// </summary>
        public BitmapSource BitSource=null;

        #region Word 입력 함수
        /// <summary>
        /// Pairs a placed text box with its canvas position, so undo and redo can put a removed box
        /// back at the same spot.
        /// </summary>
        private class TextBoxAction
        {
            public TextBox TextBox { get; set; }
            public Point Point { get; set; }

            public TextBoxAction(TextBox textBox, Point point)
            {
                TextBox = textBox;
                Point = point;
            }
        }

        /// <summary>
        /// Committed text boxes that are currently children of the canvas. SavePic renders exactly
        /// this list, so every code path that adds or removes such a child updates it too.
        /// </summary>
        public List<TextBox> txtBoxList = new List<TextBox>();
        /// <summary>
        /// Floating editor container that holds RttxtBox and txtBox. Word mode places it at the
        /// click point, and it is collapsed once the text is committed or discarded.
        /// </summary>
        public Grid Gd = new Grid() { Visibility = Visibility.Collapsed, MinWidth = 16, MinHeight = 38 };
        /// <summary>
        /// The single reusable editing box. CreateTextBox copies its text, colour and size into a
        /// new TextBox and then empties it.
        /// </summary>
        private TextBox txtBox = new TextBox() { 
            Margin = new Thickness(6), BorderThickness = new Thickness(0), 
            Background = Brushes.Transparent, Foreground = DefaultBrush,
            CaretBrush = DefaultBrush, AcceptsReturn = true, FontWeight= FontWeights.Bold,
            FontSize = TextFontSize
        };
        /// <summary>
        /// Rounded outline drawn around the editor. SetWordColor recolours it together with the
        /// text.
        /// </summary>
        public Rectangle RttxtBox = new Rectangle() { StrokeThickness = LineThickness, RadiusX = 5, RadiusY = 5, Stroke = new SolidColorBrush(DefaultColor) };

        #region Undo,Redo목록
        /// <summary>
        /// Strokes added by the pen or by DrawSquare (code 0), newest last.
        /// </summary>
        StrokeCollection UndoList = new StrokeCollection();
        /// <summary>
        /// Strokes removed through selection in eraser mode (code 1). Undo adds them back.
        /// </summary>
        StrokeCollection UndoList2 = new StrokeCollection();
        /// <summary>
        /// Text boxes created by CreateTextBox (code 3). Undo removes them.
        /// </summary>
        Collection<TextBoxAction> UndoTexts = new Collection<TextBoxAction>();
        /// <summary>
        /// Text boxes removed through selection, with their positions (code 4). Undo re-adds them.
        /// </summary>
        Collection<TextBoxAction> UndoTexts2 = new Collection<TextBoxAction>();
        /// <summary>
        /// The four Redo lists mirror the Undo lists. Undo fills them and Redo drains them back
        /// into the Undo lists.
        /// </summary>
        StrokeCollection RedoList = new StrokeCollection();
        StrokeCollection RedoList2 = new StrokeCollection();
        Collection<TextBoxAction> RedoTexts = new Collection<TextBoxAction>();
        Collection<TextBoxAction> RedoTexts2 = new Collection<TextBoxAction>();
        /// <summary>
        /// Order of all undoable edits across kinds. Each code names the list that holds its item,
        /// so a code and its item are always pushed and popped together.
        /// </summary>
        List<int> UndoTypeList = new List<int>();
        List<int> RedoTypeList = new List<int>();
        #endregion

        #endregion

        // SetWidth 시 추가되는 굵기 값
        private string ThicknessSize = "";

        // 화면 확대 시 기본 폰트 크기 (확대할 때 마다 배율 곱해주기 위함)
        public double DefaultFontScale = -1;

        /// <summary>
        /// Preferred base image for SavePic. Its Width and Height, truncated to int, set the pixel
        /// size of the exported bitmap.
        /// </summary>
        public BitmapImage OriBmp=null;

        /// <summary>
        /// Base image SavePic uses when OriBmp is null, with the same sizing rule.
        /// </summary>
        public BitmapSource OriSource=null;

        /// <summary>
        /// Current zoom factor. Change it only through Scale, so that strokes, text boxes and
        /// widths are rescaled with it.
        /// </summary>
        private double scale = 1;
        #region Constructor, Load
        /// <summary>
        /// RtSquare is created here because it is readonly. It and the editor are added to Children
        /// later, in OnLoaded.
        /// </summary>
        public LetsInkCanvas() {
            Loaded += OnLoaded;
            SelectionChanged += LetsInk_SelectionChanged;
            RtSquare = new Rectangle() { Visibility = Visibility.Collapsed, Stroke = new SolidColorBrush(DefaultColor), StrokeThickness = LineThickness };
        }
        /// <summary>
        /// Adds the preview rectangle and the editor (outline under the text box) as children,
        /// subscribes the per-frame callback and editor LostFocus, and applies default pen
        /// attributes. ResetCanvas also calls it directly with null arguments after clearing the
        /// children.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // With UseCustomCursor set, InkCanvas shows the Cursor assigned here instead of
                // its own editing-mode cursor.
                UseCustomCursor = true;
                Cursor = Cursors.Arrow;
                Children.Add(RtSquare);

                // 이벤트 핸들러 등록
                CompositionTarget.Rendering += OnCompositionTargetRendering;

                Children.Add(Gd);
                Gd.Children.Add(RttxtBox);
                Gd.Children.Add(txtBox);

                DefaultDrawingAttributes.Color = DefaultColor;
                DefaultDrawingAttributes.Width = LineThickness;
                DefaultDrawingAttributes.Height = LineThickness;

                txtBox.LostFocus += txtBox_LostFocus;
            }
            catch (Exception ex)
            {
                // A failed load leaves the canvas unusable, so the state is reset and the owner
                // window is hidden.
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas OnLoaded" + ex.Message);
                ResetCanvas();
                Owner.Hide();
            }
        }
        /// <summary>
        /// Clears every undo/redo list, all strokes and children, the preview and editor state,
        /// zoom and the base image, then restores the default colour and runs OnLoaded to add the
        /// preview and editor again.
        /// </summary>
        public void ResetCanvas()
        {
            try
            {
                UndoList.Clear();
                UndoList2.Clear();
                UndoTexts.Clear();
                UndoTexts2.Clear();
                RedoList.Clear();
                RedoList2.Clear();
                RedoTexts.Clear();
                RedoTexts2.Clear();
                UndoTypeList.Clear();
                RedoTypeList.Clear();

                // Both child collections are cleared before OnLoaded re-adds RtSquare, Gd,
                // RttxtBox and txtBox. Adding an element that still has a parent would fail.
                Children.Clear();
                Gd.Children.Clear();
                this.Strokes.Clear();
                txtBoxList.Clear();

                RtSquare.Visibility = Visibility.Collapsed;
                RtSquare.Width = RtSquare.Height = 0d;
                Gd.Visibility = Visibility.Collapsed;
                selectionStartPoint = null;
                selectionEndPoint = null;

                selectionRegion = Rect.Empty;

                RtSquare.StrokeThickness = LineThickness;
                RtSquare.Stroke = DefaultBrush;
                txtBox.FontSize = TextFontSize;

                // Goes through the setter, which runs ReDraw and SetWidth only when the scale was
                // not already 1. Strokes and text boxes are already cleared at this point, and
                // DefaultFontScale is reset right after, so the next ReDraw records a new
                // baseline.
                Scale = 1;
                DefaultFontScale = -1;

                // Removes the image shown behind the ink.
                Background = null;

                BitSource = null;
                ThicknessSize = "";

                InvalidateArrange();
                InvalidateMeasure();
                UpdateLayout();

                // The editor, its outline and caret go back to the default colour. Pen colour is
                // handled in OnLoaded.
                SetWordColor(new SolidColorBrush(DefaultColor));
                OnLoaded(null, null);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas ResetCanvas" + ex.Message);
                Owner.Hide();
            }
        }
        #endregion

        #region 그리기 이벤트 함수
        /// <summary>
        /// A new press first commits anything left from the previous drag: a visible editor becomes
        /// a text box and a visible preview becomes a square stroke. It then clears the region and
        /// records the press point. Square mode shows the preview. Word mode places the editor at
        /// the click and caps its size to the space left, so a click at X 650 on an 800-wide canvas
        /// gives MaxWidth 150.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // 이미 사각형 그린 후라서 초기 위치가 셋팅되어있다 - 그림을 그리지 않도록, 이전 selectionRegion 초기화
            if (selectionRegion != Rect.Empty)
            {
                if (Gd.Visibility == Visibility.Visible)
                {
                    CreateTextBox();
                }
                if (RtSquare.Visibility == Visibility.Visible)
                {
                    DrawSquare();
                }
                selectionRegion = Rect.Empty;
            }
            selectionStartPoint = Mouse.GetPosition(this);
            if (drawtype == DrawType.DrawASquare)
                RtSquare.Visibility = Visibility.Visible;
            else if (drawtype == DrawType.DrawAWord)
            {
                Gd.Visibility = Visibility.Visible;
                Point pt = (Point)selectionStartPoint;

                SetLeft(Gd, pt.X);
                SetTop(Gd, pt.Y);

                Gd.MaxWidth = Width - pt.X;
                Gd.MaxHeight = Height - pt.Y;
            }
            // Lets InkCanvas start ink collection or selection in the other modes.
            base.OnMouseLeftButtonDown(e);
        }

        /// <summary>
        /// The base handler is not called here. In square and word modes the event is marked
        /// handled so that these tools alone respond to the drag.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                selectionStartPoint = null;
            }
            UpdateSelectionRegion(e);
            if (drawtype == DrawType.DrawASquare || drawtype == DrawType.DrawAWord)
                e.Handled = true;
        }
        /// <summary>
        /// With a recorded press, this finalizes the region. Square mode commits a stroke only if
        /// the drag passed the threshold, word mode gives the editor keyboard focus, and ink mode
        /// records the newest stroke as code 0. Without a recorded press, ink mode still records
        /// the newest stroke unless it is already on top of the history. That branch returns before
        /// the base handler.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            if (selectionStartPoint != null)
            {
                UpdateSelectionRegion(e);
                if (drawtype == DrawType.DrawASquare || drawtype == DrawType.DrawAWord)
                {
                    if (drawtype == DrawType.DrawASquare
                        && selectionRegion != Rect.Empty)
                    {
                        DrawSquare();
                    }
                    else if (drawtype == DrawType.DrawAWord)
                    {
                        txtBox.Focus();
                        Keyboard.Focus(txtBox);
                    }
                }
                else if (EditingMode == InkCanvasEditingMode.Ink)
                {
                    // The stroke just collected is taken to be the last one in Strokes.
                    if (Strokes.Count > 0)
                    {
                        int index = Strokes.Count - 1;
                        UndoTypeList.Add(0);
                        UndoList.Add(Strokes[index]);
                    }
                }
                selectionStartPoint = null;     // 이 부분이 없으면 그림도 업데이트 됨
            }
            else
            {
                if (EditingMode == InkCanvasEditingMode.Ink)
                {
                    if (Strokes.Count > 0)
                    {
                        int index2 = Strokes.Count - 1;
                        // Skips a release whose newest stroke is already the top code-0 entry, so
                        // the same stroke is not pushed twice.
                        if (UndoList.Count > 0 && UndoTypeList.Count > 0)
                        {
                            if (UndoTypeList[UndoTypeList.Count - 1] == 0
                                && UndoList[UndoList.Count - 1].Equals(Strokes[index2]))
                            {
                                return;
                            }
                        }
                        try
                        {
                            UndoList.Add(Strokes[index2]);
                            UndoTypeList.Add(0);
                        }
                        catch (Exception ex)
                        {
                            // ex; Ignore it
                        }
                    }
                }
                return;
            }
            base.OnMouseLeftButtonUp(e);
        }
        /// <summary>
        /// Turns selectionRegion into a closed five-point stroke whose last point repeats the
        /// first. For example, the region (10,20,100,50) gives
        /// (10,20),(10,70),(110,70),(110,20),(10,20). The attributes are cloned, so later SetWidth
        /// calls do not change the committed square, and FitToCurve is off in square mode, so the
        /// corners stay sharp. The stroke is pushed as code 0, and the finally block always hides
        /// the preview.
        /// </summary>
        private void DrawSquare()
        {
            List<Point> pointsCollection = null;
            try
            {
                double left = selectionRegion.X;
                double top = selectionRegion.Y;
                double right = selectionRegion.X + selectionRegion.Width;
                double bottom = selectionRegion.Y + selectionRegion.Height;

                pointsCollection = new List<Point>
                {
                    new Point(left, top),
                    new Point(left, bottom),
                    new Point(right, bottom),
                    new Point(right, top),
                    new Point(left, top)
                };

                StylusPointCollection stylusCollection = new StylusPointCollection(pointsCollection);

                Stroke stroke = new Stroke(stylusCollection)
                {
                    DrawingAttributes = DefaultDrawingAttributes.Clone()
                };

                Strokes.Add(stroke);

                UndoTypeList.Add(0);
                UndoList.Add(stroke);
            }
            catch(Exception ex)
            {

            }
            finally
            {
                RtSquare.Visibility = Visibility.Collapsed;
                RtSquare.Width = RtSquare.Height = 0d;
            }
        }

        /// <summary>
        /// Works only while a press is recorded. The region is replaced only once the movement on
        /// either axis reaches the system drag distance. OnMouseLeftButtonDown empties the region,
        /// so a press released inside that distance leaves it Empty and commits no square. The
        /// corners are normalized, so a start of (50,40) and an end of (20,90) give left 20, top
        /// 40, width 30, height 50.
        /// </summary>
        public void UpdateSelectionRegion(MouseEventArgs e)
        {
            try
            {
                if (selectionStartPoint != null)
                {
                    selectionEndPoint = e.GetPosition(this);

                    double x1 = ((Point)selectionEndPoint).X;
                    double y1 = ((Point)selectionEndPoint).Y;
                    double x2 = ((Point)selectionStartPoint).X;
                    double y2 = ((Point)selectionStartPoint).Y;

                    double diffX = x2 - x1;
                    double diffY = y2 - y1;

                    if (Math.Abs(diffX) >= SystemParameters.MinimumHorizontalDragDistance ||
                         Math.Abs(diffY) >= SystemParameters.MinimumVerticalDragDistance)
                    {
                        double left = (x1 < x2) ? x1 : x2;
                        double top = (y1 < y2) ? y1 : y2;
                        double width = (diffX < 0) ? -diffX : diffX;
                        double height = (diffY < 0) ? -diffY : diffY;

                        selectionRegion = new Rect(left, top, width, height);
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure, drops the drag and hides whichever preview the current tool was
                // showing.
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas UpdateSelectionRegion" + ex.Message);
                selectionRegion = Rect.Empty;
                selectionStartPoint = null;
                if (drawtype == DrawType.DrawASquare)
                {
                    RtSquare.Visibility = Visibility.Collapsed;
                    RtSquare.Width = RtSquare.Height = 0d;
                }
                else if (drawtype == DrawType.DrawAWord)
                {
                    Gd.Visibility = Visibility.Collapsed;
                    Gd.Height = Gd.MaxWidth = 0d;
                }
            }
        }
        /// <summary>
        /// Runs once per rendered frame. It only mirrors selectionRegion onto the visible preview
        /// in square mode; the real stroke is created in DrawSquare.
        /// </summary>
        private void OnCompositionTargetRendering(object sender, EventArgs e)
        {
            if (!selectionRegion.IsEmpty)
            {
                if (drawtype == DrawType.DrawASquare
                    && RtSquare.Visibility == Visibility.Visible)
                {
                    // 사각형을 다시 그림 - 드래그 할 때 사각형도 실시간으로 그려주기 위함
                    SetLeft(RtSquare, selectionRegion.Left);
                    SetTop(RtSquare, selectionRegion.Top);
                    RtSquare.Width = selectionRegion.Width;
                    RtSquare.Height = selectionRegion.Height;
                }
            }
        }
        #endregion

        #region 모드 변경, Undo, Redo, Save

        /// <summary>
        /// Pen and none use Ink mode with FitToCurve smoothing. Eraser uses Select mode, and
        /// LetsInk_SelectionChanged deletes whatever the user selects. Square and word turn
        /// InkCanvas editing off, so the mouse overrides do the drawing, and they turn smoothing
        /// off. Undo and Redo leave drawtype unchanged. The export values are stored first because
        /// SavePic reads drawtype to choose the output.
        /// </summary>
        public void SetMode(DrawType type)
        {
            switch (type)
            {
                case DrawType.DrawNone: //none
                case DrawType.DrawAPen:     //DrawAPen               
                    EditingMode = InkCanvasEditingMode.Ink;
                    DefaultDrawingAttributes.FitToCurve = true;
                    drawtype = type;
                    break;
                case DrawType.Eraser:
                    EditingMode = InkCanvasEditingMode.Select;
                    drawtype = type;
                    break;
                case DrawType.DrawASquare:
                case DrawType.DrawAWord:
                    DefaultDrawingAttributes.FitToCurve = false;
                    EditingMode = InkCanvasEditingMode.None;
                    drawtype = type;
                    break;
                case DrawType.Redo:
                    Redo();
                    break;
                case DrawType.Undo:
                    Undo();
                    break;
                case DrawType.OK:
                case DrawType.Copy:
                case DrawType.Repost:
                case DrawType.PostEditedPhoto:
                    drawtype = type;
                    SavePic();
                    break;
            }
        }
        /// <summary>
        /// Pops the newest code and reverses that edit. Code 0 removes the stroke, 1 adds the
        /// removed stroke back, 3 removes the created text box, and 4 re-adds the removed box at
        /// its saved position. In each case the code and the item are moved to the redo side. If
        /// the matching list is empty, it returns and leaves the code in place. Codes other than 0,
        /// 1, 3 and 4 do nothing.
        /// </summary>
        public void Undo()
        {
            try
            {
                if (UndoTypeList.Count > 0)
                {
                    int index = UndoTypeList.Count - 1;
                    if (UndoTypeList[index] == 0)
                    {
                        if (UndoList.Count == 0)
                        {
                            return;
                        }
                        Strokes.Remove(UndoList[UndoList.Count - 1]);
                        RedoTypeList.Add(UndoTypeList[index]);
                        RedoList.Add(UndoList[UndoList.Count - 1]);
                        UndoList.RemoveAt(UndoList.Count - 1);
                        UndoTypeList.RemoveAt(index);
                    }
                    else if (UndoTypeList[index] == 1)
                    {
                        if (UndoList2.Count == 0)
                        {
                            return;
                        }
                        Strokes.Add(UndoList2[UndoList2.Count - 1]);
                        RedoTypeList.Add(UndoTypeList[index]);
                        RedoList2.Add(UndoList2[UndoList2.Count - 1]);
                        UndoList2.RemoveAt(UndoList2.Count - 1);
                        UndoTypeList.RemoveAt(index);
                    }
                    else if (UndoTypeList[index] == 3)
                    {
                        if (UndoTexts.Count == 0)
                        {
                            return;
                        }
                        TextBoxAction txt = UndoTexts[UndoTexts.Count - 1];
                        Children.Remove(txt.TextBox);
                        txtBoxList.Remove(txt.TextBox);
                        RedoTypeList.Add(UndoTypeList[index]);
                        RedoTexts.Add(txt);
                        UndoTexts.RemoveAt(UndoTexts.Count - 1);
                        UndoTypeList.RemoveAt(index);
                    }
                    else if (UndoTypeList[index] == 4)
                    {
                        if (UndoTexts2.Count == 0)
                        {
                            return;
                        }
                        TextBoxAction txt2 = UndoTexts2[UndoTexts2.Count - 1];
                        Children.Add(txt2.TextBox);
                        InkCanvas.SetLeft(txt2.TextBox, txt2.Point.X);
                        InkCanvas.SetTop(txt2.TextBox, txt2.Point.Y);
                        txtBoxList.Add(txt2.TextBox);
                        RedoTypeList.Add(UndoTypeList[index]);
                        RedoTexts2.Add(txt2);
                        UndoTexts2.RemoveAt(UndoTexts2.Count - 1);
                        UndoTypeList.RemoveAt(index);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "LetsInkCanvas Undo" + ex.Message);
                Owner.ErrCancel();
            }
        }

        /// <summary>
        /// Mirror of Undo. It pops the newest redo code, reapplies the edit (0 re-adds, 1
        /// re-removes, 3 re-adds the box at its position, 4 re-removes the box), and moves the code
        /// and item back to the undo side.
        /// </summary>
        public void Redo()
        {
            try
            {
                if (RedoTypeList.Count > 0)
                {
                    int index = RedoTypeList.Count - 1;
                    if (RedoTypeList[index] == 0)
                    {
                        if (RedoList.Count == 0)
                        {
                            return;
                        }
                        Strokes.Add(RedoList[RedoList.Count - 1]);
                        UndoTypeList.Add(RedoTypeList[index]);
                        UndoList.Add(RedoList[RedoList.Count - 1]);
                        RedoList.RemoveAt(RedoList.Count - 1);
                        RedoTypeList.RemoveAt(index);
                    }
                    else if (RedoTypeList[index] == 1)
                    {
                        if (RedoList2.Count == 0)
                        {
                            return;
                        }
                        Strokes.Remove(RedoList2[RedoList2.Count - 1]);
                        UndoTypeList.Add(RedoTypeList[index]);
                        UndoList2.Add(RedoList2[RedoList2.Count - 1]);
                        RedoList2.RemoveAt(RedoList2.Count - 1);
                        RedoTypeList.RemoveAt(index);
                    }
                    else if (RedoTypeList[index] == 3)
                    {
                        if (RedoTexts.Count == 0)
                        {
                            return;
                        }
                        TextBoxAction txt = RedoTexts[RedoTexts.Count - 1];
                        Children.Add(txt.TextBox);
                        InkCanvas.SetLeft(txt.TextBox, txt.Point.X);
                        InkCanvas.SetTop(txt.TextBox, txt.Point.Y);
                        txtBoxList.Add(txt.TextBox);
                        UndoTypeList.Add(RedoTypeList[index]);
                        UndoTexts.Add(txt);
                        RedoTexts.RemoveAt(RedoTexts.Count - 1);
                        RedoTypeList.RemoveAt(index);
                    }
                    else if (RedoTypeList[index] == 4)
                    {
                        if (RedoTexts2.Count == 0)
                        {
                            return;
                        }
                        TextBoxAction txt2 = RedoTexts2[RedoTexts2.Count - 1];
                        Children.Remove(txt2.TextBox);
                        txtBoxList.Remove(txt2.TextBox);
                        UndoTypeList.Add(RedoTypeList[index]);
                        UndoTexts2.Add(txt2);
                        RedoTexts2.RemoveAt(RedoTexts2.Count - 1);
                        RedoTypeList.RemoveAt(index);
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "LetsInkCanvas Redo" + ex.Message);
                Owner.ErrCancel();
            }
        }
        /// <summary>
        /// Composites the export into a DrawingVisual: the base image (OriBmp, else OriSource, else
        /// BitSource), then each text box as bold text, then every stroke. Canvas coordinates are
        /// divided by Scale so they map back to the unzoomed image. For example, at Scale 2 a box
        /// at (200,100) with font 36 is drawn at (100,50) with size 18. Copy sends the bitmap to
        /// the clipboard and returns before any file is written. Every other value writes a PNG and
        /// then routes it by drawtype.
        /// </summary>
        public void SavePic(string SavePath="")
        {
            try
            {
                var oriWidth = 0;
                var oriHeight = 0;
                var drawingVisual = new DrawingVisual();
                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    if(this.OriBmp != null)
                    {
                        oriWidth = (int)OriBmp.Width;
                        oriHeight = (int)OriBmp.Height;
                        drawingContext.DrawImage(OriBmp, new Rect(0,0, oriWidth, oriHeight));
                    }
                    else if (this.OriSource != null)
                    {
                        oriWidth =(int)OriSource.Width;
                        oriHeight = (int)OriSource.Height;
                        drawingContext.DrawImage(OriSource, new Rect(0, 0, oriWidth, oriHeight));
                    }
                    else
                    {
                        oriWidth = (int)(this.Width / Scale);
                        oriHeight = (int)(this.Height / Scale);
                        drawingContext.DrawImage(BitSource, new Rect(0, 0, oriWidth, oriHeight));
                    }


                    FormattedText text;
                    for (int i = 0; i < txtBoxList.Count; i++)
                    {
                        text = new FormattedText(
                            txtBoxList[i].Text,
                            CultureInfo.GetCultureInfo("kr-ko"),
                            System.Windows.FlowDirection.LeftToRight,
                            new Typeface("kr-ko"),
                            (txtBoxList[i].FontSize / Scale),
                            txtBoxList[i].Foreground,
                            System.Windows.Media.VisualTreeHelper.GetDpi(this).PixelsPerDip);

                        text.SetFontWeight(FontWeights.Bold);

                        // Wrapping is limited to the box's rendered size mapped back to image
                        // units, so the exported text wraps like the on-screen box.
                        text.MaxTextWidth = txtBoxList[i].ActualWidth / Scale;
                        text.MaxTextHeight = txtBoxList[i].ActualHeight / Scale;
                        // The box's rendered top-left in canvas coordinates, which already
                        // reflects any zoom applied by ReDraw.
                        Point point = txtBoxList[i].TransformToVisual(this).Transform(new Point(0, 0));
                        point.X = point.X / Scale;
                        point.Y = point.Y/Scale;

                        drawingContext.DrawText(text, point);
                    }

                    // Clone yields separate strokes, so scaling them down here leaves the visible
                    // ink untouched.
                    foreach (System.Windows.Ink.Stroke stroke in Strokes.Clone())
                    {
                        stroke.DrawingAttributes.Width = stroke.DrawingAttributes.Width / Scale;
                        stroke.DrawingAttributes.Height = stroke.DrawingAttributes.Height /Scale;
                        Matrix m = new Matrix();
                        m.ScaleAt(1 / Scale, 1 / Scale, 0, 0);
                        // The second argument leaves the stylus tip unscaled, which is why width
                        // and height are divided separately above.
                        stroke.Transform(m, false);
                        stroke.Draw(drawingContext);
                    }
                }

                // The output has exactly oriWidth by oriHeight pixels, and content beyond that
                // area is cut off.
                RenderTargetBitmap sourceBitmap = new RenderTargetBitmap(oriWidth, oriHeight, 0, 0, System.Windows.Media.PixelFormats.Default);
                sourceBitmap.Render(drawingVisual);

                if (drawtype == DrawType.Copy)
                {
                    System.Windows.Clipboard.SetImage(sourceBitmap);
                    return;
                }

                PngBitmapEncoder encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(sourceBitmap));
                // Without a caller-supplied path, the file goes to the temp folder under a
                // millisecond timestamp name, with a fixed prefix when the owner only wants a path
                // back.
                if (SavePath == "")
                {
                    if (Owner.OnlyReturnUrl)    // 기능 info에서 타입을 받아왔을 시, 저장 경로 임시 처리
                        SavePath = Path.GetTempPath() + "RIncapture" + System.DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".png";
                    else
                        SavePath = Path.GetTempPath() + System.DateTime.Now.ToString("yyyyMMdd_HHmmssfff") + ".png";
                }
                using (FileStream fileStream = new FileStream(SavePath, FileMode.OpenOrCreate))
                {
                    encoder.Save(fileStream);
                    fileStream.Close();
                }

                sourceBitmap.Clear();

                // OK posts the file to the chat box, Repost hands it to RepostPic, and
                // PostEditedPhoto sends it. Any other stored value, such as a direct SavePic call
                // in pen mode, only writes the file.
                if(drawtype == DrawType.OK)
                {
                    Owner.PostToChatBox(SavePath);
                }
                else if(drawtype == DrawType.Repost)
                {
                    // 클립보드에 올림
                    Owner.RepostPic(SavePath);
                }
                else if(drawtype == DrawType.PostEditedPhoto)
                {
                    // 채팅방에 파일 공유
                    Owner.SendPicture(SavePath);
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas SavePic" + ex.Message);
                Owner.ErrCancel();
            }
        }
        #endregion

        #region 글씨 입력 함수
        /// <summary>
        /// Affects only the editor. Committed boxes copy the foreground when they are created, so
        /// earlier text keeps its colour, and the pen colour is not changed here.
        /// </summary>
        public void SetWordColor(SolidColorBrush WordColor)
        {
            txtBox.Foreground = WordColor;
            RttxtBox.Stroke = WordColor;
            txtBox.CaretBrush = WordColor;
        }
        /// <summary>
        /// Starts from the base for the current tool (the font size in word mode, otherwise the
        /// line width). "Normal" adds the step once and "Thickness" adds it twice; any other string
        /// keeps the base. The result is then multiplied by Scale / DefaultFontScale when the two
        /// differ. For example, word mode with "Thickness", Scale 2 and DefaultFontScale 1 gives
        /// (16+4)*2 = 40. The size is stored so that the Scale setter can reapply it.
        /// </summary>
        public void SetWidth(string size)//Width 변경
        {
            try
            {
                double newWidth = drawtype == DrawType.DrawAWord ? TextFontSize : LineThickness;
                double plus = drawtype == DrawType.DrawAWord ? 2 : 1;
                double multiply=1;
                ThicknessSize = size;

                // newWidth가 보정된 수치 이므로 확대시 폰트, 사이즈가 변하지 않음.
                // 확대 비율만큼 곱해주기
                if (DefaultFontScale != Scale)
                    multiply = Scale / DefaultFontScale;

                switch (size)
                {
                    case "Normal":
                        newWidth = newWidth + plus;
                        break;
                    case "Thickness":
                        newWidth = newWidth + plus * 2;
                        break;
                }
                if (drawtype == DrawType.DrawAWord)
                    txtBox.FontSize = newWidth * multiply;
                else
                {
                    // System.Windows.Media.Pen Default Value 0.33
                    DefaultDrawingAttributes.Width = newWidth * multiply;
                    DefaultDrawingAttributes.Height = newWidth * multiply;
                    if (drawtype == DrawType.DrawASquare)
                        RtSquare.StrokeThickness = newWidth * multiply;
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas SetWidth" + ex.Message);
            }
        }
        #endregion

        #region 스트록 라인 클릭 시 삭제
        /// <summary>
        /// Acts as the eraser in Select mode: whatever becomes selected is deleted at once.
        /// Selected strokes are removed from last to first, each pushed as its own code 1, so n
        /// strokes take n undos. Only when no strokes are selected is the first selected element
        /// checked, and only a TextBox is removed, with its position saved under code 4.
        /// </summary>
        private void LetsInk_SelectionChanged(object sender, EventArgs e)
        {
            StrokeCollection CopyList = GetSelectedStrokes();
            if (CopyList.Count > 0)
            {
                for (int i = CopyList.Count - 1; i >= 0; i--)
                {
                    try
                    {
                        UndoList2.Add(CopyList[i]);
                        UndoTypeList.Add(1);
                        Strokes.Remove(CopyList[i]);
                    }
                    catch (Exception ex)
                    {
                        // ex: Ignore it
                    }
                }
            }
            else
            {
                System.Collections.ObjectModel.ReadOnlyCollection<UIElement> txtList = GetSelectedElements();
                if (txtList.Count > 0)
                {
                    try
                    {
                        UIElement txt = txtList[0];
                        if (txt is TextBox)
                        {
                            double X = InkCanvas.GetLeft(txt);
                            double Y = InkCanvas.GetTop(txt);
                            Point point = new Point(X, Y);
                            UndoTexts2.Add(new TextBoxAction(txt as TextBox, point));
                            UndoTypeList.Add(4);
                            Children.Remove(txt);
                            txtBoxList.Remove(txt as TextBox);
                        }
                    }
                    catch (Exception fex)
                    {
                        // fex: Ignore it
                    }
                }
            }
        }
        #endregion

        #region 글씨 입력 클릭 후 또 다른 부분 클릭 시 드로잉
        /// <summary>
        /// Clicking elsewhere moves focus away from the editor. In word mode, blank or
        /// whitespace-only text just hides the editor, and anything else is committed as a text
        /// box.
        /// </summary>
        private void txtBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (drawtype == DrawType.DrawAWord && Gd.Visibility == Visibility.Visible)
            {
                if (txtBox.Text.Trim() == "")
                {
                    Gd.Visibility = Visibility.Collapsed;
                }
                else
                {
                    CreateTextBox();
                }
            }
        }
        /// <summary>
        /// Copies the editor's text, colour and size into a new transparent, borderless, wrapping
        /// TextBox. It is placed at the editor's current top-left in canvas coordinates, which
        /// includes the editor's margin inside Gd. As a canvas child it can later be selected for
        /// deletion. The new box is recorded under code 3 and the editor is emptied, and the
        /// finally block hides the editor even if creation fails.
        /// </summary>
        private void CreateTextBox()
        {
            try
            {
                TextBox tmptb = new TextBox()
                {
                    Text = txtBox.Text,
                    Foreground = txtBox.Foreground,
                    Background = Brushes.Transparent,
                    FontSize = txtBox.FontSize,
                    BorderThickness = new Thickness(0),
                    TextWrapping = TextWrapping.Wrap,
                    AcceptsReturn = true,
                    FontWeight = FontWeights.Bold
                };
                Point point = txtBox.TransformToVisual(this).Transform(new Point(0, 0));
                Children.Add(tmptb);
                SetLeft(tmptb, point.X);
                SetTop(tmptb, point.Y);

                txtBoxList.Add(tmptb);

                txtBox.Text = "";

                UndoTexts.Add(new TextBoxAction(tmptb, point));
                UndoTypeList.Add(3);
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LetsInkCanvas), "TorreviaInkCanvas CreateTextBox" + ex.Message);
            }
            finally
            {
                Gd.Visibility = Visibility.Collapsed;
            }
        }
        #endregion

        #region 화면 확대/축소

        /// <summary>
        /// 현재 스케일을 유지하며 위치와 그림을 modify
        /// </summary>
        public void ReDraw(double oriScale, double newScale)
        {
            // Relative step between zoom levels. Going from 1 to 1.5 gives rate 1.5, so a box at
            // (100,40) with font 16 moves to (150,60) with font 24.
            double rate = newScale / oriScale;

            foreach (TextBox txtBox in txtBoxList)
            {
                txtBox.FontSize *= rate;
                Point point = txtBox.TransformToVisual(this).Transform(new Point(0, 0));

                InkCanvas.SetLeft(txtBox, point.X * rate);
                InkCanvas.SetTop(txtBox, point.Y * rate);
            }

            // 기본 폰트 크기가 셋팅 되어있지 않을 경우
            if (DefaultFontScale == -1)
            {
                // The first zoom sets the baseline that SetWidth divides by, so widths chosen
                // later follow the zoom relative to this level.
                DefaultFontScale = newScale;
            }


            // 그려진 선
            foreach (System.Windows.Ink.Stroke stroke in Strokes)
            {
                // Strokes are scaled about the canvas origin, matching the text box positions. The
                // tip width is scaled by hand because Transform with false leaves it unchanged.
                stroke.DrawingAttributes.Width = stroke.DrawingAttributes.Width * rate;
                stroke.DrawingAttributes.Height = stroke.DrawingAttributes.Height * rate;
                Matrix m = new Matrix();
                m.ScaleAt(1 * rate, 1 * rate, 0, 0);
                stroke.Transform(m, false);
            }
        }
        /// <summary>
        /// Assigning a different value runs ReDraw with the old and the new scale, stores the new
        /// one, and then reapplies the last SetWidth choice so the pen or font follows the zoom.
        /// ReDraw needs the old value and SetWidth reads the new one, so this order matters.
        /// Assigning the current value does nothing.
        /// </summary>
        public double Scale
        {
            get { return scale; }
            set
            {
                if (scale != value)
                {
                    ReDraw(scale, value);
                    scale = value;
                    SetWidth(ThicknessSize);
                }
            }
        }


        #endregion
    }
}
