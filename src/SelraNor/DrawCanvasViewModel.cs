/*
 * Holds the state that a drawing canvas view binds to: the corner positions and size of a
 * selection rectangle, whether a rectangle and a text box are shown, the tool line width, the
 * stroke brush, colour names, the image paths for the S/M/L size buttons of the pen, word and
 * square tools, toolbar button flags, the maximized state and the window title. Setters store
 * values and most raise change notifications through OnPropertyChanged from BindableBase, so bound
 * controls refresh. Each size-name setter swaps image paths: the chosen button gets an image taken
 * from the application resources and the previously chosen one gets a fixed file path back.
 * Several fields read Application.Current.Resources while the object is being created, so it must
 * be built while the WPF application is running and holds those resource keys.
 */
using LorraRex;
using System;
using System.Windows;
using System.Windows.Media;

namespace SelraNor
{
    /// <summary>
    /// Apart from the read-only DrawWidth, every property stores whatever value a binding or caller
    /// writes, with no range or format check. Views learn of a change only through the notification
    /// named in each setter, and some setters raise none.
    /// </summary>
    internal class DrawCanvasViewModel : BindableBase
    {
        #region 포지션 박스, 위치조절 박스
        /// <summary>
        /// Starts at -1, while the other coordinate and size fields start at 0.
        /// </summary>
        private double _positionX1 = -1;    // 마우스 x1위치
        /// <summary>
        /// The notification sits outside the equality check, so this setter raises PositionX1 even
        /// when the same value is written again. Most setters in this class work this way;
        /// IsMaximized, the toolbar flags and WindowTitle notify only on a real change.
        /// </summary>
        public double PositionX1
        {
            get { return _positionX1; }
            set
            {
                if (_positionX1 != value)
                {
                    _positionX1 = value;
                }
                OnPropertyChanged("PositionX1");
            }
        }
        private double _positionY1;         // 마우스 y1위치
        public double PositionY1
        {
            get { return _positionY1; }
            // Assigns without comparing and always notifies, which gives the same result as the
            // compare-then-notify setters around it.
            set
            {
                _positionY1 = value;
                OnPropertyChanged("PositionY1");
            }
        }
        private double _shapeWidth;         // x1~x2 까지의 width  
        /// <summary>
        /// Stored on its own: nothing here works it out from PositionX1 and PositionX2, so code
        /// that moves a corner must also set the width and height.
        /// </summary>
        public double ShapeWidth
        {
            get { return _shapeWidth; }
            set
            {
                if (_shapeWidth != value)
                {
                    _shapeWidth = value;
                }
                OnPropertyChanged("ShapeWidth");
            }
        }
        private double _shapeHeight;        // y1~y2 까지의 Height
        public double ShapeHeight
        {
            get { return _shapeHeight; }
            set
            {
                if (_shapeHeight != value)
                {
                    _shapeHeight = value;
                }
                OnPropertyChanged("ShapeHeight");
            }
        }
        private double _positionX2;         // 마우스 x2를 이동했을 때, X2값에 적용시키기 위해서
        /// <summary>
        /// Like PositionX1, this raises its notification on every write, so a drag that keeps
        /// sending the same value still refreshes the binding each time.
        /// </summary>
        public double PositionX2
        {
            get { return _positionX2; }
            set
            {
                if (_positionX2 != value)
                {
                    _positionX2 = value;
                }
                OnPropertyChanged("PositionX2");
            }
        }
        private double _positionY2;         // 마우스 y2를 이동했을 때, Y2값에 적용시키기 위해서
        public double PositionY2
        {
            get { return _positionY2; }
            set
            {
                if (_positionY2 != value)
                {
                    _positionY2 = value;
                }
                OnPropertyChanged("PositionY2");
            }
        }
        /// <summary>
        /// Both visibility fields start Collapsed, so the rectangle and the text box stay hidden
        /// until a caller sets them to Visible.
        /// </summary>
        private Visibility _rectangleVisibility = Visibility.Collapsed;
        public Visibility RectangleVisibility
        {
            get { return _rectangleVisibility; }
            set
            {
                if (_rectangleVisibility != value)
                {
                    _rectangleVisibility = value;
                }
                OnPropertyChanged("RectangleVisibility");
            }
        }
        private Visibility txtBoxVisibility = Visibility.Collapsed;
        public Visibility TxtBoxVisibility
        {
            get { return txtBoxVisibility; }
            set
            {
                if (txtBoxVisibility != value)
                {
                    txtBoxVisibility = value;
                }
                OnPropertyChanged("TxtBoxVisibility");
            }
        }
        #endregion
        #region Draw Size
        int baseSize = 2;                                       // 도구크기의 기본값 - 상수 2
        /// <summary>
        /// BaseSize, Scale and SizeLevel raise no change notification. Changing BaseSize or Scale
        /// alone leaves DrawWidth at its old value until SizeLevel is next set to a different
        /// number.
        /// </summary>
        public int BaseSize
        {
            get { return baseSize; }
            set
            {
                if (baseSize != value)
                {
                    baseSize = value;
                }
            }
        }
        int scale = 2;                                          // 도구크기 값의 배율 - 상수 2, 한 레벨당 2씩 증가됨
        public int Scale
        {
            get { return scale; }
            set
            {
                if (scale != value)
                {
                    scale = value;
                }
            }
        }
        /// <summary>
        /// The initial 4 equals 2 + 2 × 1, which matches the initial BaseSize, Scale and SizeLevel.
        /// DrawWidth has no setter and raises no notification, so readers must read it again after
        /// a level change.
        /// </summary>
        int drawWidth = 4;                                      // Draw si 값 - 그림그리기에 적용되는 값 펜, 지우개, 도형
        public int DrawWidth
        {
            get { return drawWidth; }
        }
        int sizeLevel = 1;                                      // 크기 레벨
        public int SizeLevel
        {
            get { return sizeLevel; }
            set
            {
                // Writing the current level again skips the recomputation, so new BaseSize or
                // Scale values are not picked up that way.
                if (sizeLevel != value)
                {
                    sizeLevel = value;
                    // Example: level 3 gives 2 + 2 × 3 = 8 and level 0 gives 2. No range check is
                    // made on the level.
                    drawWidth = baseSize + scale * sizeLevel;   // drawWidth의 값은, 기본값2 + 레벨당 배율2 * 레벨의 값
                }
            }
        }
        #endregion
        #region Stroke Color
        Brush strokeColor = Brushes.Red;                        // 도형 테두리 
        public Brush StrokeColor
        {
            get { return strokeColor; }
            set
            {
                // Brush does not overload ==, so this compares references: a new brush of the same
                // colour counts as a change and is stored.
                if (strokeColor != value)
                {
                    strokeColor = value;
                }
                OnPropertyChanged("StrokeColor");
            }
        }
        #endregion
        #region Pen Image Color, PenImage Size         
        
        private string penColor = "Red";                        // Pen 이미지의 Color를 확인하기위한 변수
        /// <summary>
        /// Only stored and announced; nothing in this class turns the name into StrokeColor or any
        /// other brush.
        /// </summary>
        public string PenColor
        {
            get { return penColor; }
            set
            {
                if (penColor != value)
                {
                    penColor = value;
                }
                OnPropertyChanged("PenColor");
            }
        }
        private string penSize = "S";                           // Pen 크기를 확인하기위한 String
        /// <summary>
        /// Raises no PenSize notification itself; bound views see the change through PenS, PenM and
        /// PenL. Example: going from S to M first sets PenM to the text of the MImage resource,
        /// then sets PenS back to sizeS.png, and finally stores M.
        /// </summary>
        public string PenSize
        {
            get { return penSize; }
            set
            {
                if (penSize != value)
                {
                    #region Pen Image Size
                    // The new size's image is set first. Old and new always differ inside this
                    // block, and each case sets a different property, so the two switches never
                    // touch the same property.
                    switch (value)                                              // value(1개 선택) 받아온값이 S일경우의 이미지 = S값의 이미지
                    {                                                           //              받아온값이 M일경우의 이미지 = M값의 이미지
                        case "S":                                               //              받아온값이 L일경우의 이미지 = M값의 이미지
                            PenS = Application.Current.Resources["SImage"].ToString();
                            break;
                        case "M":
                            PenM = Application.Current.Resources["MImage"].ToString();
                            break;
                        case "L":
                            PenL = Application.Current.Resources["MImage"].ToString();
                            break;
                    }
                    // A value other than S, M or L matches no case in either switch. Switching to
                    // such a value only resets the old button, and switching away from it only
                    // sets the new one.
                    switch (penSize)                                            // penSize
                    {                                                           //      1개 선택되있는 값이 S일경우의 이미지 = S값의 이미지
                        case "S":                                               //      1개 선택되있는 값이 M일경우의 이미지 = M값의 이미지
                            PenS = "/Images/DrawUI/Tool/Pen/sizeS.png";         //      1개 선택되있는 값이 L일경우의 이미지 = M값의 이미지
                            break;
                        case "M":                                               // 기존값이 S일경우 S값의 이미지로 변경, M,L일경우 M값의 이미지로 변경
                            PenM = "/Images/DrawUI/Tool/Pen/sizeM.png";
                            break;
                        case "L":
                            PenL = "/Images/DrawUI/Tool/Pen/sizeM.png";
                            break;
                    }
                    #endregion
                    // Stored only after both switches, because the second switch must still read
                    // the old size.
                    penSize = value;
                }
            }
        }
        /// <summary>
        /// Starts with the resource image because penSize starts as S, while PenM and PenL start
        /// with fixed paths, so the first swap finds the three in the state it expects.
        /// </summary>
        private string penS = Application.Current.Resources["SImage"].ToString();
        public string PenS
        {
            get { return penS; }
            set
            {
                if (penS != value)
                {
                    penS = value;
                }
                OnPropertyChanged("PenS");
            }
        }
        private string penM = "/Images/DrawUI/Tool/Pen/sizeM.png";
        public string PenM
        {
            get { return penM; }
            set
            {
                if (penM != value)
                {
                    penM = value;
                }
                OnPropertyChanged("PenM");
            }
        }
        /// <summary>
        /// The large pen button uses the same sizeM.png path as the medium one, both at start and
        /// when the second switch resets it.
        /// </summary>
        private string penL = "/Images/DrawUI/Tool/Pen/sizeM.png";
        public string PenL
        {
            get { return penL; }
            set
            {
                if (penL != value)
                {
                    penL = value;
                }
                OnPropertyChanged("PenL");
            }
        }
        #endregion
        #region Word Text Color, Word Text Size
        private string wordColor = "Red";                       // 워드의 Color를 확인하기위한 String
        /// <summary>
        /// Only a colour name is kept here; nothing in this class turns it into a brush.
        /// </summary>
        public string WordColor
        {
            get { return wordColor; }
            set
            {
                if (wordColor != value)
                {
                    wordColor = value;
                }
                OnPropertyChanged("WordColor");
            }
        }
        private string wordSize = "S";                          // 워드의 크기를 확인하기위한 String
        /// <summary>
        /// Works the same way as PenSize, with the Word image folder for the fixed paths, and
        /// likewise raises no WordSize notification.
        /// </summary>
        public string WordSize
        {
            get { return wordSize; }
            set
            {
                if (wordSize != value)
                {
                    #region Word 크기 이미지
                    // The new word size's property gets its resource image first, and the old one
                    // is reset below.
                    switch (value)
                    {
                        case "S":
                            WordS = Application.Current.Resources["SImage"].ToString();
                            break;
                        case "M":
                            WordM = Application.Current.Resources["MImage"].ToString();
                            break;
                        case "L":
                            WordL = Application.Current.Resources["MImage"].ToString();
                            break;
                    }
                    // Reads wordSize before it is overwritten, so the previously chosen button is
                    // the one that gets its fixed path back.
                    switch (wordSize)
                    {
                        case "S":
                            WordS = "/Images/DrawUI/Tool/Word/sizeS.png";
                            break;
                        case "M":
                            WordM = "/Images/DrawUI/Tool/Word/sizeM.png";
                            break;
                        case "L":
                            WordL = "/Images/DrawUI/Tool/Word/sizeM.png";
                            break;
                    }
                    #endregion
                    wordSize = value;           // case S : WordS -> Resources > SImage 의 값으로 변경
                }                               // case M : WordM -> Resources > MImage 의 값으로 변경
            }                                   // case L : WordL -> Resources > MImage 의 값으로 변경
        }
        /// <summary>
        /// Starts with the resource image to match the initial wordSize of S.
        /// </summary>
        private string wordS = Application.Current.Resources["SImage"].ToString();
        public string WordS
        {
            get { return wordS; }
            set
            {
                if (wordS != value)
                {
                    wordS = value;
                }
                OnPropertyChanged("WordS");
            }
        }
        private string wordM = "/Images/DrawUI/Tool/Word/sizeM.png";
        public string WordM
        {
            get { return wordM; }
            set
            {
                if (wordM != value)
                {
                    wordM = value;
                }
                OnPropertyChanged("WordM");
            }
        }
        private string wordL = "/Images/DrawUI/Tool/Word/sizeM.png";
        public string WordL
        {
            get { return wordL; }
            set
            {
                if (wordL != value)
                {
                    wordL = value;
                }
                OnPropertyChanged("WordL");
            }
        }
        #endregion
        #region Square Color
        private string squareColor = "Red";                     // 사각형의 Color를 확인하기위한 String
        /// <summary>
        /// Only a colour name is kept here, as with PenColor and WordColor.
        /// </summary>
        public string SquareColor
        {
            get { return squareColor; }
            set
            {
                if (squareColor != value)
                {
                    squareColor = value;
                }
                OnPropertyChanged("SquareColor");
            }
        }
        #endregion
        #region Square Size
        private string squareSize = "S";                        // 사각형의 크기를 확인하기위한 String
        /// <summary>
        /// Works the same way as PenSize, with the Square image folder for the fixed paths, and
        /// raises no SquareSize notification.
        /// </summary>
        public string SquareSize
        {
            get { return squareSize; }
            set
            {
                if (squareSize != value)
                {
                    #region Square 크기
                    // Sets the newly chosen square size's image from the resources before the old
                    // one is reset.
                    switch (value)
                    {
                        case "S":
                            SquareS = Application.Current.Resources["SImage"].ToString();
                            break;
                        case "M":
                            SquareM = Application.Current.Resources["MImage"].ToString();
                            break;
                        case "L":
                            SquareL = Application.Current.Resources["MImage"].ToString();
                            break;
                    }
                    // Uses the old squareSize, which is still stored at this point.
                    switch (squareSize)
                    {
                        case "S":
                            SquareS = "/Images/DrawUI/Tool/Square/sizeS.png";
                            break;
                        case "M":
                            SquareM = "/Images/DrawUI/Tool/Square/sizeM.png";
                            break;
                        case "L":
                            SquareL = "/Images/DrawUI/Tool/Square/sizeM.png";
                            break;
                    }
                    #endregion
                    squareSize = value;
                }
            }
        }
        /// <summary>
        /// Starts with the resource image to match the initial squareSize of S.
        /// </summary>
        private string squareS = Application.Current.Resources["SImage"].ToString();
        public string SquareS
        {
            get { return squareS; }
            set
            {
                if (squareS != value)
                {
                    squareS = value;
                }
                OnPropertyChanged("SquareS");
            }
        }
        private string squareM = "/Images/DrawUI/Tool/Square/sizeM.png";
        public string SquareM
        {
            get { return squareM; }
            set
            {
                if (squareM != value)
                {
                    squareM = value;
                }
                OnPropertyChanged("SquareM");
            }
        }
        private string squareL = "/Images/DrawUI/Tool/Square/sizeM.png";
        public string SquareL
        {
            get { return squareL; }
            set
            {
                if (squareL != value)
                {
                    squareL = value;
                }
                OnPropertyChanged("SquareL");
            }
        }
        #endregion
        #region Btn Image
        /// <summary>
        /// Holds the text SImage itself, not the resource value stored under that key, whereas
        /// BtnPenPath starts with the value looked up under RenImage.
        /// </summary>
        string btnWordPath = "SImage";                                                      // 워드 버튼 S이미지로 고정
        public string BtnWordPath
        {
            get { return btnWordPath; }
            set
            {
                if (btnWordPath != value)
                {
                    btnWordPath = value;
                }
                OnPropertyChanged("BtnWordPath");
            }
        }
        string btnSquarePath = "MImage";                                                    // 도형 버튼 M이미지로 고정
        public string BtnSquarePath
        {
            get { return btnSquarePath; }
            set
            {
                if (btnSquarePath != value)
                {
                    btnSquarePath = value;
                }
                OnPropertyChanged("BtnSquarePath");
            }
        }
        /// <summary>
        /// Read from the resources once, at construction; the property keeps that text until it is
        /// set again, even if the resource entry is later replaced.
        /// </summary>
        string btnPenPath = Application.Current.Resources["RenImage"].ToString();
        public string BtnPenPath
        {
            get { return btnPenPath; }
            set
            {
                if (btnPenPath != value)
                {
                    btnPenPath = value;
                }
                OnPropertyChanged("BtnPenPath");
            }
        }
        /// <summary>
        /// Like BtnSquarePath, this starts with the key text MImage rather than a value looked up
        /// in the resources.
        /// </summary>
        string btnEraserPath = "MImage";                                                    // 지우개 버튼 M이미지
        public string BtnEraserPath
        {
            get { return btnEraserPath; }
            set
            {
                if (btnEraserPath != value)
                {
                    btnEraserPath = value;
                }
                OnPropertyChanged("BtnEraserPath");
            }
        }
        #endregion
        #region Window Maximazed
        bool isMaximized = false;                                                           // 창최대화 여부
        public bool IsMaximized
        {
            get { return isMaximized; }
            // Notifies only when the value really changes, so writing the current state again
            // raises nothing.
            set
            {
                if (isMaximized != value)
                {
                    isMaximized = value;
                    OnPropertyChanged("IsMaximized");
                }
            }
        }
        #endregion
        #region Toolbar Visibility
        /// <summary>
        /// The three toolbar flags start true and, like IsMaximized, notify only on a real change.
        /// </summary>
        bool btnForwardVisible = true;      // 앞으로가기 버튼
        public bool BtnForwardVisible
        {
            get { return btnForwardVisible; }
            set
            {
                if (btnForwardVisible != value)
                {
                    btnForwardVisible = value;
                    OnPropertyChanged("BtnForwardVisible");
                }
            }
        }
        bool btnCopyVisible = true;         // 복사하기 버튼
        public bool BtnCopyVisible
        {
            get { return btnCopyVisible; }
            set
            {
                if (btnCopyVisible != value)
                {
                    btnCopyVisible = value;
                    OnPropertyChanged("BtnCopyVisible");
                }
            }
        }
        bool btnSaveVisible = true;         // 저장하기 버튼
        public bool BtnSaveVisible
        {
            get { return btnSaveVisible; }
            set
            {
                if (btnSaveVisible != value)
                {
                    btnSaveVisible = value;
                    OnPropertyChanged("BtnSaveVisible");
                }
            }
        }
        #endregion
        #region Other Title
        string windowTitle = "";
        /// <summary>
        /// Starts empty and notifies only on change, so assigning an empty title while the title is
        /// still empty raises no notification.
        /// </summary>
        public string WindowTitle
        {
            get { return windowTitle; }
            set
            {
                if (windowTitle != value)
                {
                    windowTitle = value;
                    OnPropertyChanged("WindowTitle");
                }
            }
        }
        #endregion
    }
}
