/*
 * Holds a user record read from a JSON object, together with the name shown for the user and the
 * avatar fields derived from it. The constructor reads the fields, asks DataManager for the
 * display name, then calls SetThumbPath to fill the default letter, the default color and
 * ThumbBmp. Only UserDisplayName and ThumbBmp raise change notifications through BindableBase.
 */
using System;

namespace LorraRex.DB.Data
{
    public class SimpleUserData : BindableBase
    {
        public long NoteId { get; set; }
        public long UserId { get; set; }
        public int DataType { get; set; }
        public string UserName { get; set; }
        public string CustomId { get; set; }
        public long ServerTime { get; set; }
        public string DisplayName { get; set; }

        private string userDisplayName;
        public string UserDisplayName { get => userDisplayName; set { userDisplayName = value; OnPropertyChanged(nameof(UserDisplayName)); } }
        
        public string PhotoKey { get; set; }
        public string DefaultThumbText { get; set; }
        public System.Windows.Media.Color DefaultThumbColor { get; set; }
        private string thumbBmp = "";
        /// <summary>
        /// True only once every step of the constructor has completed; any exception leaves it
        /// false.
        /// </summary>
        public bool IsValid = false;

        public string ThumbBmp 
        { 
            get => thumbBmp;
            set 
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    OnPropertyChanged(nameof(ThumbBmp));
                }
            }
        }

        public SimpleUserData(System.Text.Json.Nodes.JsonObject jObject)
        {
            // Exceptions are swallowed, so a failed read keeps the values set before the failure,
            // defaults for the rest, and IsValid false.
            try
            {
                NoteId = Util.CommonUtil.GetLongFromJson(jObject, "noteId");
                UserId = Util.CommonUtil.GetLongFromJson(jObject, "userId");
                DataType = Util.CommonUtil.GetIntFromJson(jObject, "dataType");
                UserName = Util.CommonUtil.GetStringFromJson(jObject, "userName");
                CustomId = Util.CommonUtil.GetStringFromJson(jObject, "customId");
                ServerTime = Util.CommonUtil.GetLongFromJson(jObject, "serverTime");
                DisplayName = Util.CommonUtil.GetStringFromJson(jObject, "displayName");
                // Needs UserName and DisplayName already read, and must come before SetThumbPath,
                // which reads UserDisplayName.
                UserDisplayName = LorraRex.Data.DataManager.GetInstance().GetDisplayName(UserName, DisplayName);

                PhotoKey = Util.CommonUtil.GetStringFromJson(jObject, "photoKey");
                SetThumbPath();
                IsValid = true;
            }
            catch (Exception)
            {
            }
        }

        public void SetThumbPath()
        {
            // Takes at most the first character: "Alice" gives "A" and an empty name gives ""
            // without throwing; a null name throws, which in the constructor leaves IsValid false.
            DefaultThumbText = UserDisplayName.Substring(0, Math.Min(UserDisplayName.Length, 1));
            // The background color comes from a number GetTxtNum computes from UserName; its ARGB
            // channels are then copied one by one into a System.Windows.Media.Color.
            var color1 = Util.ImageUtil.getAvatarBGColor(Util.CommonUtil.GetTxtNum(UserName));
            this.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color1.A, color1.R, color1.G, color1.B);
            // Without a usable photo key ThumbBmp is cleared; otherwise it is the photo domain,
            // the user folder constant and the key joined in that order.
            if (Mqtt.Handler.ProfileHandler.IsEmptyPhotoKey(PhotoKey))
            {
                ThumbBmp = "";
            }
            else
            {
                ThumbBmp = Util.ServerConstant.GetPhotoS3Domain() + Api.Account.FileManager.S3_USER_FOLDER + PhotoKey;
            }
        }

        public void SetThumbPath(int reserved)
        {
            DefaultThumbText = UserDisplayName.Substring(7, Math.Min(UserDisplayName.Length, 8));
            var color1 = Util.ImageUtil.getAvatarBGColor(Util.CommonUtil.GetTxtNum(UserName));
            this.DefaultThumbColor = System.Windows.Media.Color.FromArgb(color1.A, color1.R, color1.G, color1.B);
            if (Mqtt.Handler.ProfileHandler.IsEmptyPhotoKey(PhotoKey))
            {
                ThumbBmp = "";
            }
            else
            {
                ThumbBmp = Util.ServerConstant.GetPhotoS3Domain() + Api.Account.FileManager.S3_USER_FOLDER + PhotoKey;
            }
        }
    }
}
