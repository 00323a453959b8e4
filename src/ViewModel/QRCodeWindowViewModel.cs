/*
 * Backs a QR code window with change-notifying properties for a group or contact card, and renders
 * a ticket QR image on request. ShowTicketQrCode passes a text to CreateQrBmp, which encodes it
 * with QRCoder and draws it black on white, with the application's icon in the centre when one can
 * be loaded. CreateQrBmp then hands that bitmap to BitmapToBitmapImage, which makes a frozen WPF
 * image. The result is posted through DispatcherUtil into QrCodeBmp for binding. Setters raise a
 * change event only when the value differs, and they name the property with string literals.
 */
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB.Data;
using LorraRex.Util;
using QRCoder;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorraRex.ViewModel
{
    internal class QRCodeWindowViewModel : BindableBase
    {
        /// <summary>
        /// Group and ContactData raise no change events; they only carry the subject the window was
        /// opened for, and no method in this class reads them.
        /// </summary>
        public GroupInfo Group { get; set; }
        public Contact ContactData;

        private bool isGroup;
        private string thumbBmp;
        private System.Windows.Media.Color defaultThumbColor;
        /// <summary>
        /// joined, disbandTimestamp, mainGroupId, isPrivate and mainGroupName have explicit
        /// defaults; the other strings start as null.
        /// </summary>
        private bool joined = false;
        private string displayName;
        private string seedText;
        private string groupDescription;
        private string memberCount;
        private string btnText;
        private bool favorite;
        private bool isEditing;
        private int groupType;
        private long disbandTimestamp = 0;
        private string titleText;
        private long mainGroupId = 0;
        private bool isPrivate = false;
        private string mainGroupName = "";
        /// <summary>
        /// Null until ShowTicketQrCode succeeds, so a bound image shows nothing before then.
        /// </summary>
        private BitmapImage qrCodeBmp = null;

        public QRCodeWindowViewModel()
        {
        }

        /// <summary>
        /// IsGroup is only stored and announced here; nothing in this class branches on it.
        /// </summary>
        public bool IsGroup
        {
            get
            {
                return isGroup;
            }

            set
            {
                if (isGroup != value)
                {
                    isGroup = value;
                    OnPropertyChanged("IsGroup");
                }
            }
        }

        public string ThumbBmp
        {
            get
            {
                return thumbBmp;
            }

            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged("ThumbBmp");
                }
            }
        }

        public System.Windows.Media.Color DefaultThumbColor
        {
            get
            {
                return defaultThumbColor;
            }

            set
            {
                if (defaultThumbColor != value)
                {
                    defaultThumbColor = value;
                    OnPropertyChanged("DefaultThumbColor");
                }
            }
        }

        public string DisplayName
        {
            get
            {
                return displayName;
            }

            set
            {
                if (displayName != value)
                {
                    displayName = value;
                    OnPropertyChanged("DisplayName");
                }
            }
        }

        public string SeedText
        {
            get
            {
                return seedText;
            }

            set
            {
                if (seedText != value)
                {
                    seedText = value;
                    OnPropertyChanged("SeedText");
                }
            }
        }

        public string GroupDescription
        {
            get
            {
                return groupDescription;
            }

            set
            {
                if (groupDescription != value)
                {
                    groupDescription = value;
                    OnPropertyChanged("GroupDescription");
                }
            }
        }

        public string MemberCount
        {
            get
            {
                return memberCount;
            }

            set
            {
                if (memberCount != value)
                {
                    memberCount = value;
                    OnPropertyChanged("MemberCount");
                }
            }
        }
       
        public string BtnText
        {
            get
            {
                return btnText;
            }

            set
            {
                if (btnText != value)
                {
                    btnText = value;
                    OnPropertyChanged("BtnText");
                }
            }
        }

        public bool Joined
        {
            get
            {
                return joined;
            }

            set
            {
                if (joined != value)
                {
                    joined = value;
                    OnPropertyChanged("Joined");
                }
            }
        }

        public bool Favorite
        {
            get
            {
                return favorite;
            }

            set
            {
                if (favorite != value)
                {
                    favorite = value;
                    OnPropertyChanged("Favorite");
                }
            }
        }

        public bool IsEditing
        {
            get
            {
                return isEditing;
            }

            set
            {
                if (isEditing != value)
                {
                    isEditing = value;
                    OnPropertyChanged("IsEditing");
                }
            }
        }

        public int GroupType
        {
            get
            {
                return groupType;
            }

            set
            {
                if (groupType != value)
                {
                    groupType = value;
                    OnPropertyChanged("GroupType");
                }
            }
        }

        public long DisbandTimestamp
        {
            get
            {
                return disbandTimestamp;
            }

            set
            {
                if (disbandTimestamp != value)
                {
                    disbandTimestamp = value;
                    OnPropertyChanged("DisbandTimestamp");
                }
            }
        }

        public string TitleText
        {
            get
            {
                return titleText;
            }

            set
            {
                if (titleText != value)
                {
                    titleText = value;
                    OnPropertyChanged("TitleText");
                }
            }
        }

        public long MainGroupId
        {
            get
            {
                return mainGroupId;
            }

            set
            {
                if (mainGroupId != value)
                {
                    mainGroupId = value;
                    OnPropertyChanged("MainGroupId");
                }
            }
        }

        public bool IsPrivate
        {
            get
            {
                return isPrivate;
            }

            set
            {
                if (isPrivate != value)
                {
                    isPrivate = value;
                    OnPropertyChanged("IsPrivate");
                }
            }
        }

        public string MainGroupName
        {
            get
            {
                return mainGroupName;
            }

            set
            {
                if (mainGroupName != value)
                {
                    mainGroupName = value;
                    OnPropertyChanged("MainGroupName");
                }
            }
        }

        /// <summary>
        /// Rendering runs on the calling thread, and only the property assignment is dispatched.
        /// Any failure while building the image is caught and logged with its message only, which
        /// leaves QrCodeBmp at its previous value.
        /// </summary>
        public void ShowTicketQrCode(String qrUrl)
        {
            try
            {
                // Ticket QR 생성 (흰색 바탕 + 검은색 QR 모듈 + 중앙 아이콘 오버레이)
                var snapshotQrBmp = CreateQrBmp(qrUrl);

                // Because the image is frozen, it can be assigned from whatever thread runs this
                // lambda, not only from the thread that built it.
                DispatcherUtil.BeginInvoke(() =>
                {
                    // 화면에 표시되는 QR Code
                    QrCodeBmp = snapshotQrBmp;
                });

            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(LoginViewViewModel), "QR 이미지 생성 오류=" + ex.Message);
            }
        }

        /// <summary>
        /// Builds the QR image from encodeQr at error-correction level L, the lowest of the four QR
        /// levels, which keeps the symbol as small as possible for the text. Both bitmaps it
        /// creates are owned here and disposed in finally. The finally block runs only after
        /// BitmapToBitmapImage has copied the pixels into the returned image.
        /// </summary>
        private BitmapImage CreateQrBmp(string encodeQr)
        {
            var qrGenerator = new QRCodeGenerator();
            var qrCodeData = qrGenerator.CreateQrCode(encodeQr, QRCodeGenerator.ECCLevel.L);
            var qrCode = new QRCoder.QRCode(qrCodeData);

            Bitmap icon = null;
            Bitmap qrGraphic = null;

            try
            {
                // 실행 파일 아이콘 추출
                try
                {
                    // Any exception from locating or extracting the icon switches to the bundled
                    // .ico file. A null result without an exception leaves icon null and yields a
                    // plain code instead.
                    string exePath = Assembly.GetExecutingAssembly().Location;
                    using (var iconExtracted = System.Drawing.Icon.ExtractAssociatedIcon(exePath))
                    {
                        if (iconExtracted != null)
                        {
                            // ToBitmap creates an independent Bitmap, so the using block can
                            // dispose the Icon while icon stays valid until finally.
                            icon = iconExtracted.ToBitmap();
                        }
                    }
                }
                catch
                {
                    // 아이콘 추출 실패 시 기본 아이콘 사용
                    string defaultIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources/appicon.ico");
                    // If the fallback file is also missing, icon stays null and the plain code is
                    // drawn. An exception while loading that file is not caught here and
                    // propagates to the handler in ShowTicketQrCode.
                    if (File.Exists(defaultIconPath))
                    {
                        using (var defaultIcon = new System.Drawing.Icon(defaultIconPath))
                        {
                            icon = defaultIcon.ToBitmap();
                        }
                    }
                }

                if (icon != null)
                {
                    // 로고 아이콘 중앙 오버레이
                    qrGraphic = qrCode.GetGraphic(10, System.Drawing.Color.Black, System.Drawing.Color.White, icon, 15);
                }
                else
                {
                    // 아이콘이 없으면 기본 그래픽만 생성
                    qrGraphic = qrCode.GetGraphic(10, System.Drawing.Color.Black, System.Drawing.Color.White, false);
                }

                // Bitmap을 BitmapImage로 변환 (WPF)
                return BitmapToBitmapImage(qrGraphic);
            }
            finally
            {
                // The null-conditional disposal covers the paths where rendering or icon loading
                // failed before a bitmap existed.
                qrGraphic?.Dispose();
                icon?.Dispose();
            }
        }

        /// <summary>
        /// Round-trips through PNG in memory because BitmapImage loads from a stream rather than
        /// from a GDI+ Bitmap.
        /// </summary>
        private BitmapImage BitmapToBitmapImage(Bitmap bitmap)
        {
            using (var memory = new System.IO.MemoryStream())
            {
                bitmap.Save(memory, ImageFormat.Png);
                // Save leaves the stream at its end; without rewinding, BitmapImage would read no
                // data and fail to decode.
                memory.Position = 0;

                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                bitmapImage.StreamSource = memory;
                // OnLoad decodes the whole stream during EndInit, so the image no longer needs the
                // MemoryStream that the using block disposes on return.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // 스레드 안전성을 위해 Freeze

                return bitmapImage;
            }
        }


        /// <summary>
        /// Compared by reference. Each successful call to ShowTicketQrCode produces a new instance,
        /// so a successful render always notifies, even for the same text.
        /// </summary>
        public BitmapImage QrCodeBmp
        {
            get
            {
                return qrCodeBmp;
            }

            set
            {
                if (qrCodeBmp != value)
                {
                    qrCodeBmp = value;
                    OnPropertyChanged("QrCodeBmp");
                }
            }
        }

        /// <summary>
        /// Admin, AlertMsg, QrCodeToken and Action are declared beside their properties and follow
        /// the same notify-on-change pattern; none of them is read by this class's methods.
        /// </summary>
        private bool admin = false;
        public bool Admin
        {
            get
            {
                return admin;
            }

            set
            {
                if (admin != value)
                {
                    admin = value;
                    OnPropertyChanged("Admin");
                }
            }
        }

        private String alertMsg = "";
        public String AlertMsg
        {
            get
            {
                return alertMsg;
            }

            set
            {
                if (alertMsg != value)
                {
                    alertMsg = value;
                    OnPropertyChanged("AlertMsg");
                }
            }
        }

        /// <summary>
        /// Starts as an empty string, not null. ShowTicketQrCode takes its text as an argument and
        /// does not read this value.
        /// </summary>
        private String qrCodeToken = "";
        public String QrCodeToken
        {
            get
            {
                return qrCodeToken;
            }

            set
            {
                if (qrCodeToken != value)
                {
                    qrCodeToken = value;
                    OnPropertyChanged("QrCodeToken");
                }
            }
        }

        /// <summary>
        /// Starts at -1 instead of 0, so an unassigned value can be told apart from 0.
        /// </summary>
        private int action = -1;
        public int Action
        {
            get
            {
                return action;
            }

            set
            {
                if (action != value)
                {
                    action = value;
                    OnPropertyChanged("Action");
                }
            }
        }

    }
}
