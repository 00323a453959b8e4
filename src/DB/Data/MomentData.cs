/*
 * Turns one note, given either as a JSON object or as a PostData record, into a bindable object
 * whose properties drive a feed card: creator name and avatar, relative time, like and comment
 * counts, up to five image slots with computed sizes, up to three file rows and a link preview.
 * Both constructors take the same path: copy the raw fields, resolve the creator's display name
 * and photo, split attachments into ImageList and FileList with LoadFiles, decode the payload in
 * HandleMediaInfo and, for post-type notes only, fill the image and file slots. UpdateData repeats
 * the attachment, payload and layout steps for a later JSON object of the same note.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.Model;
using LorraRex.Mqtt.Handler;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Media;
using static LorraRex.DB.DbConsts;

namespace LorraRex.DB.Data
{
    /// <summary>
    /// IsValid tells callers whether a constructor's try block ran to its end; after a failure the
    /// instance still exists with whatever fields were set before the exception.
    /// </summary>
    public class MomentData : INotifyPropertyChanged
    {
        /// <summary>
        /// Every setter below raises this only when the new value differs from the stored one, so
        /// assigning an equal value is silent.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Public, so outside code can force bindings to re-read a property without changing its
        /// value.
        /// </summary>
        public void NotifyPropertyChanged(string propName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
        }

        /// <summary>
        /// NoteId and the other auto-properties raise no change notification, so bindings to them
        /// only see the values set during construction.
        /// </summary>
        public long NoteId { get; set; }
        private string roomId;
        /// <summary>
        /// RoomId steers several branches: the moment-room checks in GetImageUrl, GetImageIsVideo,
        /// SetDisplayNameAndPhotoKeyByContact and CanShareMoment, and the payload decoding in
        /// HandleMediaInfo. It must therefore be assigned before any of those run, which both
        /// constructors do first.
        /// </summary>
        public string RoomId
        {
            get { return roomId; }
            set
            {
                if (roomId != value)
                {
                    roomId = value;
                    NotifyPropertyChanged(nameof(RoomId));
                }
            }
        }
        public long CreatorId { get; set; }
        public string CreatorName { get; set; }
        /// <summary>
        /// Display name carried by the note itself, before DataManager.GetDisplayName is applied;
        /// when it arrives empty, SetDisplayNameAndPhotoKeyByContact fills it from settings or
        /// contacts. Plain field with no notification.
        /// </summary>
        public string CreatorOriDisplayName;
        private string creatorDisplayName;
        /// <summary>
        /// Final name shown on the card, produced by DataManager.GetDisplayName from CreatorName
        /// with CreatorOriDisplayName, or CreatorName itself, as the fallback.
        /// </summary>
        public string CreatorDisplayName
        {
            get { return creatorDisplayName; }
            set
            {
                if (creatorDisplayName != value)
                {
                    creatorDisplayName = value;
                    NotifyPropertyChanged(nameof(CreatorDisplayName));
                }
            }
        }

        /// <summary>
        /// Avatar key for the creator; SetDisplayNameAndPhotoKeyByContact may replace it, and the
        /// constructors use it to choose ThumbBmp.
        /// </summary>
        public string PhotoKey;
        /// <summary>
        /// Encoded note body; HandleMediaInfo decodes it together with RoomId to obtain Msg,
        /// ZipPassword, ParseMode and the link preview.
        /// </summary>
        public JsonObject Payload { get; set; }
        public int Class { get; set; }
        public long CreateTime { get; set; }
        private string createTimeText;
        /// <summary>
        /// Set only by the constructors from CreateTime, so UpdateData leaves the relative time
        /// text as it was first built.
        /// </summary>
        public string CreateTimeText
        {
            get
            {
                return createTimeText;
            }
            set
            {
                if (createTimeText != value)
                {
                    createTimeText = value;
                    NotifyPropertyChanged(nameof(CreateTimeText));
                }
            }
        }
        private long modifyTime;
        public long ModifyTime
        {
            get
            {
                return modifyTime;
            }
            set
            {
                if (modifyTime != value)
                {
                    modifyTime = value;
                    NotifyPropertyChanged(nameof(ModifyTime));
                }
            }
        }
        /// <summary>
        /// Starts as an empty string so a binding shows nothing rather than null until
        /// HandleMediaInfo reads the message text.
        /// </summary>
        private string msg = "";
        public string Msg
        {
            get { return msg; }
            set
            {
                if (msg != value)
                {
                    msg = value;
                    NotifyPropertyChanged(nameof(Msg));
                }
            }
        }
        private bool isOwnerAccount;
        /// <summary>
        /// True when CreatorName equals the signed-in account name; string.Equals compares
        /// ordinally, so the match is case-sensitive.
        /// </summary>
        public bool IsOwnerAccount
        {
            get
            {
                return isOwnerAccount;
            }
            set
            {
                if (isOwnerAccount != value)
                {
                    isOwnerAccount = value;
                    NotifyPropertyChanged(nameof(CreateTimeText));
                }
            }
        }
        private int likeCount;
        /// <summary>
        /// Changing the count also rebuilds CommentCountText, but only on a real change: assigning
        /// 0 to a fresh instance, whose field is already 0, leaves the text null, which is why the
        /// constructors call SetCommentCountText explicitly for post-type notes.
        /// </summary>
        public int CommentCount
        {
            get { return commentCount; }
            set
            {
                if (commentCount != value)
                {
                    commentCount = value;
                    NotifyPropertyChanged(nameof(CommentCount));
                    SetCommentCountText(commentCount);
                }
            }
        }
        private string commentCountText;
        public string CommentCountText
        {
            get { return commentCountText; }
            set
            {
                if (commentCountText != value)
                {
                    commentCountText = value;
                    NotifyPropertyChanged(nameof(CommentCountText));
                }
            }
        }
        private int commentCount;
        /// <summary>
        /// Same pattern as CommentCount: a changed value rebuilds LikeCountText, while an unchanged
        /// 0 leaves it null until SetLikeCountText is called directly.
        /// </summary>
        public int LikeCount
        {
            get { return likeCount; }
            set
            {
                if (likeCount != value)
                {
                    likeCount = value;
                    NotifyPropertyChanged(nameof(LikeCount));
                    SetLikeCountText(likeCount);
                }
            }
        }
        private string likeCountText;
        public string LikeCountText
        {
            get { return likeCountText; }
            set
            {
                if (likeCountText != value)
                {
                    likeCountText = value;
                    NotifyPropertyChanged(nameof(LikeCountText));
                }
            }
        }
        private bool isLiked;
        public bool IsLiked
        {
            get { return isLiked; }
            set
            {
                if (isLiked != value)
                {
                    isLiked = value;
                    NotifyPropertyChanged(nameof(IsLiked));
                }
            }
        }
        /// <summary>
        /// Background colour for the letter avatar shown when there is no photo; auto-property, so
        /// it is set once in the constructors.
        /// </summary>
        public Color DefaultThumbColor { get; set; }
        private string thumbBmp;
        /// <summary>
        /// Holds one of three values chosen in the constructors: an empty string when the photo key
        /// counts as empty, a local cached .jpg path, or a remote URL built from the photo domain.
        /// </summary>
        public string ThumbBmp
        {
            get { return thumbBmp; }
            set
            {
                if (thumbBmp != value)
                {
                    thumbBmp = value;
                    NotifyPropertyChanged(nameof(ThumbBmp));
                }
            }
        }
        private string defaultThumbText;
        /// <summary>
        /// First character of CreatorDisplayName, used as the letter on the fallback avatar.
        /// </summary>
        public string DefaultThumbText
        {
            get { return defaultThumbText; }
            set
            {
                if (defaultThumbText != value)
                {
                    defaultThumbText = value;
                    NotifyPropertyChanged(nameof(DefaultThumbText));
                }
            }
        }
        private string image1;
        /// <summary>
        /// Image1 to Image5 hold the URL or local path for each image slot as chosen by
        /// GetImageUrl; a slot past the end of ImageList gets an empty string.
        /// </summary>
        public string Image1
        {
            get { return image1; }
            set
            {
                if (image1 != value)
                {
                    image1 = value;
                    NotifyPropertyChanged(nameof(Image1));
                }
            }
        }
        private string image2;
        public string Image2
        {
            get { return image2; }
            set
            {
                if (image2 != value)
                {
                    image2 = value;
                    NotifyPropertyChanged(nameof(Image2));
                }
            }
        }
        private string image3;
        public string Image3
        {
            get { return image3; }
            set
            {
                if (image3 != value)
                {
                    image3 = value;
                    NotifyPropertyChanged(nameof(Image3));
                }
            }
        }
        private string image4;
        public string Image4
        {
            get { return image4; }
            set
            {
                if (image4 != value)
                {
                    image4 = value;
                    NotifyPropertyChanged(nameof(Image4));
                }
            }
        }
        private string image5;
        public string Image5
        {
            get { return image5; }
            set
            {
                if (image5 != value)
                {
                    image5 = value;
                    NotifyPropertyChanged(nameof(Image5));
                }
            }
        }
        private bool isVideo1;
        /// <summary>
        /// IsVideo1 to IsVideo5 mark slots whose attachment GetImageIsVideo treats as a video.
        /// </summary>
        public bool IsVideo1
        {
            get { return isVideo1; }
            set
            {
                if (isVideo1 != value)
                {
                    isVideo1 = value;
                    NotifyPropertyChanged(nameof(IsVideo1));
                }
            }
        }
        private bool isVideo2;
        public bool IsVideo2
        {
            get { return isVideo2; }
            set
            {
                if (isVideo2 != value)
                {
                    isVideo2 = value;
                    NotifyPropertyChanged(nameof(IsVideo2));
                }
            }
        }
        private bool isVideo3;
        public bool IsVideo3
        {
            get { return isVideo3; }
            set
            {
                if (isVideo3 != value)
                {
                    isVideo3 = value;
                    NotifyPropertyChanged(nameof(IsVideo3));
                }
            }
        }
        private bool isVideo4;
        public bool IsVideo4
        {
            get { return isVideo4; }
            set
            {
                if (isVideo4 != value)
                {
                    isVideo4 = value;
                    NotifyPropertyChanged(nameof(IsVideo4));
                }
            }
        }
        private bool isVideo5;
        public bool IsVideo5
        {
            get { return isVideo5; }
            set
            {
                if (isVideo5 != value)
                {
                    isVideo5 = value;
                    NotifyPropertyChanged(nameof(IsVideo5));
                }
            }
        }
        private string imageMoreCount;
        /// <summary>
        /// Badge text for images beyond the five slots, such as "+2"; empty when five or fewer.
        /// </summary>
        public string ImageMoreCount
        {
            get { return imageMoreCount; }
            set
            {
                if (imageMoreCount != value)
                {
                    imageMoreCount = value;
                    NotifyPropertyChanged(nameof(ImageMoreCount));
                }
            }
        }
        private string file1;
        /// <summary>
        /// File1 to File3 with FileSize1 to FileSize3 show the first three non-image attachments;
        /// HandleFileView fills them from FileList.
        /// </summary>
        public string File1
        {
            get { return file1; }
            set
            {
                if (file1 != value)
                {
                    file1 = value;
                    NotifyPropertyChanged(nameof(File1));
                }
            }
        }
        private string fileSize1;
        public string FileSize1
        {
            get { return fileSize1; }
            set
            {
                if (fileSize1 != value)
                {
                    fileSize1 = value;
                    NotifyPropertyChanged(nameof(FileSize1));
                }
            }
        }
        private string file2;
        public string File2
        {
            get { return file2; }
            set
            {
                if (file2 != value)
                {
                    file2 = value;
                    NotifyPropertyChanged(nameof(File2));
                }
            }
        }
        private string fileSize2;
        public string FileSize2
        {
            get { return fileSize2; }
            set
            {
                if (fileSize2 != value)
                {
                    fileSize2 = value;
                    NotifyPropertyChanged(nameof(FileSize2));
                }
            }
        }
        private string file3;
        public string File3
        {
            get { return file3; }
            set
            {
                if (file3 != value)
                {
                    file3 = value;
                    NotifyPropertyChanged(nameof(File3));
                }
            }
        }
        private string fileSize3;
        public string FileSize3
        {
            get { return fileSize3; }
            set
            {
                if (fileSize3 != value)
                {
                    fileSize3 = value;
                    NotifyPropertyChanged(nameof(FileSize3));
                }
            }
        }

        /// <summary>
        /// Filled by LoadFiles, which clears both lists first, so each call replaces the previous
        /// attachment set rather than adding to it.
        /// </summary>
        public List<PostFileData> ImageList = new List<PostFileData>();
        public List<PostFileData> FileList = new List<PostFileData>();
        /// <summary>
        /// Uploaders of a file-type note, loaded by LoadUploader before LoadFiles so that image
        /// files can be matched to their uploader.
        /// </summary>
        public List<UserData> UploadUsers = new List<UserData>();
        private bool hasMoreFile;
        /// <summary>
        /// True when FileList holds more than the three files that have visible slots.
        /// </summary>
        public bool HasMoreFile
        {
            get
            {
                return hasMoreFile;
            }
            set
            {
                if (hasMoreFile != value)
                {
                    hasMoreFile = value;
                    NotifyPropertyChanged(nameof(HasMoreFile));
                }
            }
        }
        /// <summary>
        /// Set to true only as the last statement of each constructor's try block; UpdateData never
        /// changes it.
        /// </summary>
        public bool IsValid = false;
        /// <summary>
        /// ZipPassword and ParseMode come from the decoded payload in HandleMediaInfo and stay
        /// empty when decoding fails.
        /// </summary>
        public string ZipPassword = "";
        public string ParseMode = "";
        /// <summary>
        /// Link preview adopted by HandleMediaInfo; remains null when the payload has no preview
        /// with a non-empty title.
        /// </summary>
        public UrlLinkData ParseLinkData = null;
        private Thickness moreBtnMargin;
        public Thickness MoreBtnMargin
        {
            get
            {
                return moreBtnMargin;
            }
            set
            {
                if (moreBtnMargin != value)
                {
                    moreBtnMargin = value;
                    NotifyPropertyChanged(nameof(MoreBtnMargin));
                }
            }
        }
        private bool showMore = true;        
        /// <summary>
        /// Starts true; nothing in this class changes it.
        /// </summary>
        public bool ShowMore
        {
            get
            {
                return showMore;
            }
            set
            {
                if (showMore != value)
                {
                    showMore = value;
                    NotifyPropertyChanged(nameof(ShowMore));
                }
            }
        }
        private bool canShareMoment;
        /// <summary>
        /// Computed after each constructor's try block, so it is set even when construction failed;
        /// false for moment rooms.
        /// </summary>
        public bool CanShareMoment
        {
            get
            {
                return canShareMoment;
            }
            set
            {
                if(canShareMoment != value)
                {
                    canShareMoment = value;
                    NotifyPropertyChanged(nameof(CanShareMoment));
                }
            }
        }

        /// <summary>
        /// Copied from the note in both constructors; not refreshed by UpdateData.
        /// </summary>
        public long ExpireTime { get; set; }

        private int imageWidth1;
        /// <summary>
        /// Each slot has a width, height, top margin and horizontal alignment written by
        /// SetImagePanel; lower-row slots get a top margin of slot 1's height plus 8, which sets
        /// them below the first row.
        /// </summary>
        public int ImageWidth1
        {
            get
            {
                return imageWidth1;
            }
            set
            {
                if(imageWidth1 != value)
                {
                    imageWidth1 = value;
                    NotifyPropertyChanged(nameof(ImageWidth1));
                }
            }
        }
        private int imageHeight1;
        public int ImageHeight1
        {
            get
            {
                return imageHeight1;
            }
            set
            {
                if (imageHeight1 != value)
                {
                    imageHeight1 = value;
                    NotifyPropertyChanged(nameof(ImageHeight1));
                }
            }
        }
        private Thickness imageMargin1;
        public Thickness ImageMargin1
        {
            get
            {
                return imageMargin1;
            }
            set
            {
                if (imageMargin1 != value)
                {
                    imageMargin1 = value;
                    NotifyPropertyChanged(nameof(ImageMargin1));
                }
            }
        }
        private HorizontalAlignment imageHorizontalAlignment1;
        public HorizontalAlignment ImageHorizontalAlignment1
        {
            get
            {
                return imageHorizontalAlignment1;
            }
            set
            {
                if (imageHorizontalAlignment1 != value)
                {
                    imageHorizontalAlignment1 = value;
                    NotifyPropertyChanged(nameof(ImageHorizontalAlignment1));
                }
            }
        }
        private int imageWidth2;
        public int ImageWidth2
        {
            get
            {
                return imageWidth2;
            }
            set
            {
                if (imageWidth2 != value)
                {
                    imageWidth2 = value;
                    NotifyPropertyChanged(nameof(ImageWidth2));
                }
            }
        }
        private int imageHeight2;
        public int ImageHeight2
        {
            get
            {
                return imageHeight2;
            }
            set
            {
                if (imageHeight2 != value)
                {
                    imageHeight2 = value;
                    NotifyPropertyChanged(nameof(ImageHeight2));
                }
            }
        }
        private Thickness imageMargin2;
        public Thickness ImageMargin2
        {
            get
            {
                return imageMargin2;
            }
            set
            {
                if (imageMargin2 != value)
                {
                    imageMargin2 = value;
                    NotifyPropertyChanged(nameof(ImageMargin2));
                }
            }
        }
        private HorizontalAlignment imageHorizontalAlignment2;
        public HorizontalAlignment ImageHorizontalAlignment2
        {
            get
            {
                return imageHorizontalAlignment2;
            }
            set
            {
                if (imageHorizontalAlignment2 != value)
                {
                    imageHorizontalAlignment2 = value;
                    NotifyPropertyChanged(nameof(ImageHorizontalAlignment2));
                }
            }
        }
        private int imageWidth3;
        public int ImageWidth3
        {
            get
            {
                return imageWidth3;
            }
            set
            {
                if (imageWidth3 != value)
                {
                    imageWidth3 = value;
                    NotifyPropertyChanged(nameof(ImageWidth3));
                }
            }
        }
        private int imageHeight3;
        public int ImageHeight3
        {
            get
            {
                return imageHeight3;
            }
            set
            {
                if (imageHeight3 != value)
                {
                    imageHeight3 = value;
                    NotifyPropertyChanged(nameof(ImageHeight3));
                }
            }
        }
        private Thickness imageMargin3;
        public Thickness ImageMargin3
        {
            get
            {
                return imageMargin3;
            }
            set
            {
                if (imageMargin3 != value)
                {
                    imageMargin3 = value;
                    NotifyPropertyChanged(nameof(ImageMargin3));
                }
            }
        }
        private HorizontalAlignment imageHorizontalAlignment3;
        public HorizontalAlignment ImageHorizontalAlignment3
        {
            get
            {
                return imageHorizontalAlignment3;
            }
            set
            {
                if (imageHorizontalAlignment3 != value)
                {
                    imageHorizontalAlignment3 = value;
                    NotifyPropertyChanged(nameof(ImageHorizontalAlignment3));
                }
            }
        }
        private int imageWidth4;
        public int ImageWidth4
        {
            get
            {
                return imageWidth4;
            }
            set
            {
                if (imageWidth4 != value)
                {
                    imageWidth4 = value;
                    NotifyPropertyChanged(nameof(ImageWidth4));
                }
            }
        }
        private int imageHeight4;
        public int ImageHeight4
        {
            get
            {
                return imageHeight4;
            }
            set
            {
                if (imageHeight4 != value)
                {
                    imageHeight4 = value;
                    NotifyPropertyChanged(nameof(ImageHeight4));
                }
            }
        }
        private Thickness imageMargin4;
        public Thickness ImageMargin4
        {
            get
            {
                return imageMargin4;
            }
            set
            {
                if (imageMargin4 != value)
                {
                    imageMargin4 = value;
                    NotifyPropertyChanged(nameof(ImageMargin4));
                }
            }
        }
        private HorizontalAlignment imageHorizontalAlignment4;
        public HorizontalAlignment ImageHorizontalAlignment4
        {
            get
            {
                return imageHorizontalAlignment4;
            }
            set
            {
                if (imageHorizontalAlignment4 != value)
                {
                    imageHorizontalAlignment4 = value;
                    NotifyPropertyChanged(nameof(ImageHorizontalAlignment4));
                }
            }
        }
        private int imageWidth5;
        public int ImageWidth5
        {
            get
            {
                return imageWidth5;
            }
            set
            {
                if (imageWidth5 != value)
                {
                    imageWidth5 = value;
                    NotifyPropertyChanged(nameof(ImageWidth5));
                }
            }
        }
        private int imageHeight5;
        public int ImageHeight5
        {
            get
            {
                return imageHeight5;
            }
            set
            {
                if (imageHeight5 != value)
                {
                    imageHeight5 = value;
                    NotifyPropertyChanged(nameof(ImageHeight5));
                }
            }
        }
        private Thickness imageMargin5;
        public Thickness ImageMargin5
        {
            get
            {
                return imageMargin5;
            }
            set
            {
                if (imageMargin5 != value)
                {
                    imageMargin5 = value;
                    NotifyPropertyChanged(nameof(ImageMargin5));
                }
            }
        }
        private HorizontalAlignment imageHorizontalAlignment5;
        public HorizontalAlignment ImageHorizontalAlignment5
        {
            get
            {
                return imageHorizontalAlignment5;
            }
            set
            {
                if (imageHorizontalAlignment5 != value)
                {
                    imageHorizontalAlignment5 = value;
                    NotifyPropertyChanged(nameof(ImageHorizontalAlignment5));
                }
            }
        }

        private string previewUrlImage = "";
        /// <summary>
        /// PreviewUrlImage, PreviewUrlTitle and PreviewUrlDesc start empty and are written only
        /// when the decoded payload carries a link preview with a title.
        /// </summary>
        public string PreviewUrlImage
        {
            get
            {
                return previewUrlImage;
            }
            set
            {
                if (previewUrlImage != value)
                {
                    previewUrlImage = value;
                    NotifyPropertyChanged(nameof(PreviewUrlImage));
                }
            }
        }
        private string previewUrlTitle = "";
        public string PreviewUrlTitle
        {
            get
            {
                return previewUrlTitle;
            }
            set
            {
                if (previewUrlTitle != value)
                {
                    previewUrlTitle = value;
                    NotifyPropertyChanged(nameof(PreviewUrlTitle));
                }
            }
        }
        private string previewUrlDesc = "";
        public string PreviewUrlDesc
        {
            get
            {
                return previewUrlDesc;
            }
            set
            {
                if (previewUrlDesc != value)
                {
                    previewUrlDesc = value;
                    NotifyPropertyChanged(nameof(PreviewUrlDesc));
                }
            }
        }
        private bool previewUrlImageFailed = false;
        /// <summary>
        /// Reset to false whenever HandleMediaInfo adopts a new preview.
        /// </summary>
        public bool PreviewUrlImageFailed
        {
            get
            {
                return previewUrlImageFailed;
            }
            set
            {
                if (previewUrlImageFailed != value)
                {
                    previewUrlImageFailed = value;
                    NotifyPropertyChanged(nameof(PreviewUrlImageFailed));
                }
            }
        }
        private string type = "";
        /// <summary>
        /// Defaults to an empty string, but both readers of the JSON use NOTE_TYPE_POST when the
        /// key is missing; the value decides uploader loading in LoadFiles and whether the slot
        /// layout runs.
        /// </summary>
        public string Type
        {
            get
            {
                return type;
            }
            set
            {
                if (type != value)
                {
                    type = value;
                    NotifyPropertyChanged(nameof(Type));
                }
            }
        }
        public MomentData(JsonObject noteObject)
        {
            // Any exception below is swallowed: the fields set so far remain, later steps are
            // skipped and IsValid stays false.
            try
            {
                NoteId = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_ID, 0);
                RoomId = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_ROOMID, "");
                CreatorId = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_Creator_ID, 0);
                // Reads through the indexer directly, so a missing creator-name key gives null and
                // ToString throws, abandoning the rest of construction.
                CreatorName = noteObject[KEY_NOTE_Creator_Name].ToString();
                IsOwnerAccount = CreatorName.Equals(DataManager.GetInstance().GetAccount());
                Payload = CommonUtil.GetJsonObjectFromJson(noteObject, KEY_NOTE_PAYLOAD);
                Class = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_CLASS, 0);
                CreateTime = CommonUtil.GetLongFromJson(noteObject, KEY_NOTE_CREATE_TIME, 0);
                // The "getMsgTimeString" resource is a format string filled with the elapsed-time
                // text for CreateTime; a missing resource gives null, ToString throws and IsValid
                // stays false.
                CreateTimeText = string.Format(Application.Current.Resources["getMsgTimeString"].ToString(),
                        MessageDateTimeConverter.GetDateDiff(CreateTime));

                ModifyTime = CommonUtil.GetLongFromJson(noteObject, KEY_NOTE_MODIFY_TIME, 0);
                CommentCount = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_REPLY_COUNT, 0);
                LikeCount = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_LIKE_COUNT, 0);
                IsLiked = CommonUtil.GetBoolFromJson(noteObject, KEY_NOTE_IS_LIKED, false);
                ExpireTime = CommonUtil.GetLongFromJson(noteObject, KEY_NOTE_EXPIRETIME, 0);
                CreatorOriDisplayName = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_CREATOR_DISPLAYNAME, "");
                PhotoKey = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_CREATOR_PHOTOKEY, "");
                // A note without a type is treated as a post, so it gets the full image and file
                // slot layout.
                Type = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_TYPE, NOTE_TYPE_POST);


                // The thumbnail object id of the preview image becomes the cover id passed to
                // LoadFiles, which flags the image with that ObjectId as IsCover; an empty preview
                // object gives an empty id and no cover.
                JsonObject previewImage = CommonUtil.GetJsonObjectFromJson(noteObject, KEY_NOTE_PREVIEW_IMAGE);
                string thumbObjectId = (previewImage.Count <= 0) ? ""
                    : CommonUtil.GetStringFromJson(previewImage, KEY_FILE_THUMBNAIL_OBJECTID, "");


                // Runs after RoomId and CreatorName are set because the contact lookup branches on
                // both; it may also overwrite PhotoKey before ThumbBmp is chosen below.
                if (CreatorOriDisplayName.Equals(""))
                {
                    SetDisplayNameAndPhotoKeyByContact(roomId);
                }

                // If CreatorOriDisplayName is still empty after the contact lookup, CreatorName
                // itself is the fallback handed to GetDisplayName.
                CreatorDisplayName = DataManager.GetInstance().GetDisplayName(CreatorName, (CreatorOriDisplayName.Length == 0) ? CreatorName : CreatorOriDisplayName);
                // Math.Min keeps Substring in range: a display name "abc" gives "a", an empty name
                // gives an empty string instead of throwing.
                DefaultThumbText = CreatorDisplayName.Substring(0, Math.Min(CreatorDisplayName.Length, 1));

                // A number derived from CreatorName picks a System.Drawing colour, which is copied
                // channel by channel into the WPF Color type the bindings use.
                System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(CreatorName));
                DefaultThumbColor = Color.FromArgb(color.A, color.R, color.G, color.B);

                // Uploaders must be loaded before LoadFiles, which looks each image's creator up
                // in UploadUsers and counts matches.
                if (Type == NOTE_TYPE_FILE)
                {
                    JsonArray uploaders_array = CommonUtil.GetJArrayFromJson(noteObject, KEY_UPLOADERS);
                    LoadUploader(uploaders_array);
                }


                // Photo choice, traced: with folder "D:/data", creator "user1" and key "k1", the
                // local file "D:/data/user1/k1.jpg" is used if present; otherwise the photo domain
                // plus the user folder plus "k1".
                if (ProfileHandler.IsEmptyPhotoKey(PhotoKey))
                {
                    ThumbBmp = "";
                }
                else
                {
                    string photoFile = DataManager.GetInstance().GetFolder() + "/" + CreatorName + "/" + PhotoKey + ".jpg";

                    if (File.Exists(photoFile))
                    {
                        ThumbBmp = photoFile;
                    }
                    else
                    {
                        ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + PhotoKey;
                    }
                }


                // Here the files entry is stored as JSON text and parsed; an absent entry yields
                // "", which JsonNode.Parse rejects with an exception, so such a note ends with
                // IsValid false.
                LoadFiles(JsonNode.Parse(CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_FILES, "")) as JsonArray, CreatorId, CreatorName, thumbObjectId);
                // HandleMediaInfo catches its own exceptions, so a payload that fails to decode
                // leaves Msg empty but does not stop IsValid from being set.
                HandleMediaInfo();

                // Only post-type notes get slot layout and count text; for other types the slot
                // properties keep their defaults and the count text stays null unless a count
                // setter changed it from 0.
                if (Type == NOTE_TYPE_POST)
                {
                    HandleImageView();
                    HandleFileView();
                    SetLikeCountText(LikeCount);
                    SetCommentCountText(CommentCount);
                }

                IsValid = true;
            }
            catch (Exception)
            {
            }

            // Outside the try, so sharing is decided even for an instance whose construction
            // failed.
            CanShareMoment = !CommonUtil.IsMomentRoomId(RoomId);
        }
        /// <summary>
        /// Follows the JSON constructor step for step, with two differences: the cover id is always
        /// empty, so no image is flagged IsCover, and LoadUploader is never called, so UploadUsers
        /// stays empty and file-type notes find no uploader matches in LoadFiles.
        /// </summary>
        public MomentData(PostData postData)
        {
            try
            {
                NoteId = postData.NoteId;
                RoomId = postData.RoomId;
                CreatorId = postData.CreatorId;
                CreatorName = postData.CreatorName;
                IsOwnerAccount = CreatorName.Equals(DataManager.GetInstance().GetAccount());
                Payload = postData.Payload;
                Class = postData.Class;
                CreateTime = postData.CreateTime;
                CreateTimeText = string.Format(Application.Current.Resources["getMsgTimeString"].ToString(),
                        MessageDateTimeConverter.GetDateDiff(CreateTime));

                ModifyTime = postData.ModifyTime;
                CommentCount = postData.ReplyCount;
                LikeCount = postData.LikeCount;
                IsLiked = postData.IsLiked;
                ExpireTime = postData.ExpireTime;
                CreatorOriDisplayName = postData.CreatorDisplayname;
                PhotoKey = postData.CreatorPhotoKey;
                Type = postData.Type;


                if (CreatorOriDisplayName.Equals(""))
                {
                    SetDisplayNameAndPhotoKeyByContact(roomId);
                }

                CreatorDisplayName = DataManager.GetInstance().GetDisplayName(CreatorName, (CreatorOriDisplayName.Length == 0) ? CreatorName : CreatorOriDisplayName);
                DefaultThumbText = CreatorDisplayName.Substring(0, Math.Min(CreatorDisplayName.Length, 1));

                System.Drawing.Color color = ImageUtil.getAvatarBGColor(CommonUtil.GetTxtNum(CreatorName));
                DefaultThumbColor = Color.FromArgb(color.A, color.R, color.G, color.B);


                if (ProfileHandler.IsEmptyPhotoKey(PhotoKey))
                {
                    ThumbBmp = "";
                }
                else
                {
                    string photoFile = DataManager.GetInstance().GetFolder() + "/" + CreatorName + "/" + PhotoKey + ".jpg";

                    if (File.Exists(photoFile))
                    {
                        ThumbBmp = photoFile;
                    }
                    else
                    {
                        ThumbBmp = ServerConstant.GetPhotoS3Domain() + FileManager.S3_USER_FOLDER + PhotoKey;
                    }
                }


                // Uses the record's file array as-is instead of parsing JSON text.
                LoadFiles(postData.FilesArray, CreatorId, CreatorName, "");
                HandleMediaInfo();

                if (Type == NOTE_TYPE_POST)
                {
                    HandleImageView();
                    HandleFileView();
                    SetLikeCountText(LikeCount);
                    SetCommentCountText(CommentCount);
                }

                IsValid = true;
            }
            catch (Exception)
            {
            }

            CanShareMoment = !CommonUtil.IsMomentRoomId(RoomId);
        }
        /// <summary>
        /// Fills CreatorOriDisplayName, and in most branches PhotoKey, when the note carried no
        /// display name. For the signed-in account both come from the nickname and portrait
        /// settings; in a moment room only the name is set, to CreatorName; otherwise a personal
        /// contact, then a group member, is looked up.
        /// </summary>
        private void SetDisplayNameAndPhotoKeyByContact(string roomId)
        {
            if (CreatorName.Equals(DataManager.GetInstance().GetAccount()))
            {
                CreatorOriDisplayName = DataManager.GetInstance().GetSetting(SettingKeys.Nickname);
                PhotoKey = DataManager.GetInstance().GetSetting(SettingKeys.PortraitKey);
            }
            else
            {
                // Moment rooms skip the contact lookup and keep whatever PhotoKey the note
                // carried.
                if (CommonUtil.IsMomentRoomId(roomId))
                {
                    CreatorOriDisplayName = CreatorName;
                }
                else
                {
                    Contact contact = DataManager.GetInstance().GetContact(CreatorName, false);
                    // Without a personal contact, a room id containing no "@" is parsed as a
                    // numeric group id and the creator is looked up among that group's members; a
                    // non-numeric id makes long.Parse throw, which is caught and leaves contact
                    // null.
                    if (contact == null && !roomId.Contains("@"))
                    {
                        try
                        {
                            long groupId = long.Parse(roomId);
                            GroupInfo groupInfo = DataManager.GetInstance().GetGroupInfo(groupId);

                            if (groupInfo != null)
                            {
                                contact = DataManager.GetInstance().GetGroupContact(groupInfo, CreatorName);
                            }
                        }
                        catch (Exception) { }

                    }
                    // With no contact found, CreatorName is used for both the display name and
                    // PhotoKey.
                    CreatorOriDisplayName = contact == null ? CreatorName : contact.DisplayName;
                    PhotoKey = contact == null ? CreatorName : contact.PhotoKey;
                }
            }
        }
        /// <summary>
        /// Refreshes only what can change after creation: room, payload, modify time, counts, liked
        /// flag, type and attachments. Creator fields, CreateTimeText, ExpireTime and IsValid keep
        /// their constructor values, and an exception part-way leaves a partial update with no
        /// signal to the caller.
        /// </summary>
        public void UpdateData(JsonObject noteObject)
        {
            try
            {
                RoomId = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_ROOMID, "");
                Payload = CommonUtil.GetJsonObjectFromJson(noteObject, KEY_NOTE_PAYLOAD);


                ModifyTime = CommonUtil.GetLongFromJson(noteObject, KEY_NOTE_MODIFY_TIME, 0);
                CommentCount = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_REPLY_COUNT, 0);
                LikeCount = CommonUtil.GetIntFromJson(noteObject, KEY_NOTE_LIKE_COUNT, 0);
                IsLiked = CommonUtil.GetBoolFromJson(noteObject, KEY_NOTE_IS_LIKED, false);                
                // Type is re-read before LoadFiles because LoadFiles checks it when matching image
                // uploaders.
                Type = CommonUtil.GetStringFromJson(noteObject, KEY_NOTE_TYPE, NOTE_TYPE_POST);


                JsonObject previewImage = CommonUtil.GetJsonObjectFromJson(noteObject, KEY_NOTE_PREVIEW_IMAGE);
                string thumbObjectId = (previewImage.Count <= 0) ? ""
                    : CommonUtil.GetStringFromJson(previewImage, KEY_FILE_THUMBNAIL_OBJECTID, "");



                // Here the files entry is read as a JSON array node rather than parsed from text;
                // UploadUsers is kept from construction and not reloaded.
                LoadFiles(CommonUtil.GetJArrayFromJson(noteObject, KEY_NOTE_FILES), CreatorId, CreatorName, thumbObjectId);
                HandleMediaInfo();

                if (Type == NOTE_TYPE_POST)
                {
                    HandleImageView();
                    HandleFileView();
                    SetLikeCountText(LikeCount);
                    SetCommentCountText(CommentCount);
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Two or more use the "likeCount" resource, while 0 and 1 use "likeSingleCount": 3 gives
        /// "3 " plus the plural text, 1 or 0 the singular.
        /// </summary>
        private void SetLikeCountText(int count)
        {
            LikeCountText = count + " " + ((count > 1) ? Application.Current.Resources["likeCount"].ToString() :
                Application.Current.Resources["likeSingleCount"].ToString());
        }
        /// <summary>
        /// Same rule as SetLikeCountText: 2 gives "2 " plus "commentPluralCount", while 0 or 1 use
        /// "commentCount".
        /// </summary>
        private void SetCommentCountText(int count)
        {
            CommentCountText = count + " " + ((count > 1) ? Application.Current.Resources["commentPluralCount"].ToString() :
                Application.Current.Resources["commentCount"].ToString());
        }
        /// <summary>
        /// Fills the three file slots in order and flags overflow: five files fill all three slots
        /// and set HasMoreFile; exactly three fill them and clear it.
        /// </summary>
        private void HandleFileView()
        {
            for (int i = 0; i < 3; i++)
            {
                SetFileView(i, FileList);
            }

            HasMoreFile = (FileList.Count > 3);
        }
        /// <summary>
        /// An index past the end of the list clears only that slot's file name; an index other than
        /// 0, 1 or 2 matches no case and changes nothing.
        /// </summary>
        private void SetFileView(int i, List<PostFileData> fileList)
        {
            switch (i)
            {
                case 0:
                    if (fileList.Count > i)
                    {
                        File1 = fileList[i].FileName;
                        FileSize1 = CommonUtil.GetFileSizeString(fileList[i].Size);
                    }
                    else
                    {
                        File1 = "";
                    }
                    break;
                case 1:
                    if (fileList.Count > i)
                    {
                        File2 = fileList[i].FileName;
                        FileSize2 = CommonUtil.GetFileSizeString(fileList[i].Size);
                    }
                    else
                    {
                        File2 = "";
                    }
                    break;
                case 2:
                    if (fileList.Count > i)
                    {
                        File3 = fileList[i].FileName;
                        FileSize3 = CommonUtil.GetFileSizeString(fileList[i].Size);
                    }
                    else
                    {
                        File3 = "";
                    }
                    break;
            }
        }
        /// <summary>
        /// Slot URLs are set before the layout, and all five slots are visited, so slots past the
        /// image count are cleared to empty. The badge caps at 99: seven images give "+2", 150 give
        /// "+99".
        /// </summary>
        private void HandleImageView()
        {
            for (int i = 0; i < 5; i++)
            {
                SetImageUrl(i, ImageList);
            }

            SetImagePanel(ImageList);

            ImageMoreCount = (ImageList.Count > 5) ? "+" + Math.Min(ImageList.Count - 5, 99) : "";
        }
        /// <summary>
        /// Looks at no more than the first five images; an empty list matches no case and leaves
        /// every size unchanged, and slots beyond the count also keep their earlier sizes. Full-row
        /// width is 368 and two 180 columns with an 8 gap add up to the same 368.
        /// </summary>
        public void SetImagePanel(List<PostFileData> imageList)
        {
            var itemSize = Math.Min(imageList.Count, 5);
            switch (itemSize)
            {
                case 1:// 单张图片显示

                    ImageWidth1 = 368;
                    // A single image spans the full 368 width; its height comes from
                    // GetImageDisplayHeight with the image's own size and 368 * 1.5, that is 552.
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368 * 1.5, 0.75);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    break;
                case 2: // 2张图片显示
                    // If either image is taller than wide, the two sit side by side at 180 by 280,
                    // aligned left and right; otherwise they are stacked at 368 by 136, the second
                    // pushed down by 136 + 8 = 144.
                    if (CommonUtil.IsVerticalImg(imageList[0].ImageSize) || CommonUtil.IsVerticalImg(imageList[1].ImageSize))
                    {
                        ImageWidth1 = 180;
                        ImageHeight1 = 280;
                        ImageMargin1 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                        ImageWidth2 = 180;
                        ImageHeight2 = 280;
                        ImageMargin2 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment2 = HorizontalAlignment.Right;
                    }
                    else
                    {
                        ImageWidth1 = 368;
                        ImageHeight1 = 136;
                        ImageMargin1 = new Thickness(0, 0, 0, 0);
                        ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                        ImageWidth2 = 368;
                        ImageHeight2 = 136;
                        ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                        ImageHorizontalAlignment2 = HorizontalAlignment.Left;
                    }
                    break;
                case 3: // 3张图片

                    // Three images: a full-width first image, then two 180 squares under it.
                    // ImageHeight1 is assigned before the margins read it, so the second row's
                    // offset uses the new height.
                    ImageWidth1 = 368;
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368 * 0.8, 0.375);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    ImageWidth2 = 180;
                    ImageHeight2 = 180;
                    ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Left;

                    ImageWidth3 = 180;
                    ImageHeight3 = 180;
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Right;

                    break;
                case 4: // 4张图片

                    // Four images: full-width first image, then a row of three 117 squares placed
                    // by left, centre and right alignment.
                    ImageWidth1 = 368;
                    ImageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 368, 368 * 0.8, 0.375);
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;

                    ImageWidth2 = 117;
                    ImageHeight2 = 117;
                    ImageMargin2 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Left;

                    ImageWidth3 = 117;
                    ImageHeight3 = 117;
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Center;

                    ImageWidth4 = 117;
                    ImageHeight4 = 117;
                    ImageMargin4 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment4 = HorizontalAlignment.Right;

                    break;
                case 5: // 5张图片

                    // Five images: the heights of the first two are computed for a 180 width and
                    // the larger is used for both, so the top row is level; for heights 200 and
                    // 240 both become 240 and the lower row starts at 248. ImageHeight1 is set
                    // before the lower-row margins read it.
                    int imageHeight1 = CommonUtil.GetImageDisplayHeight(imageList[0].ImageSize, 180, 368 * 0.8, 0.75);
                    int imageHeight2 = CommonUtil.GetImageDisplayHeight(imageList[1].ImageSize, 180, 368 * 0.8, 0.75);
                    int maxHeight = Math.Max(imageHeight1, imageHeight2);

                    ImageWidth1 = 180;
                    ImageHeight1 = maxHeight;
                    ImageMargin1 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment1 = HorizontalAlignment.Left;


                    ImageWidth2 = 180;
                    ImageHeight2 = maxHeight;
                    ImageMargin2 = new Thickness(0, 0, 0, 0);
                    ImageHorizontalAlignment2 = HorizontalAlignment.Right;


                    ImageWidth3 = 117;
                    ImageHeight3 = 117;
                    ImageMargin3 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment3 = HorizontalAlignment.Left;

                    ImageWidth4 = 117;
                    ImageHeight4 = 117;
                    ImageMargin4 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment4 = HorizontalAlignment.Center;

                    ImageWidth5 = 117;
                    ImageHeight5 = 117;
                    ImageMargin5 = new Thickness(0, ImageHeight1 + 8, 0, 0);
                    ImageHorizontalAlignment5 = HorizontalAlignment.Right;

                    break;
            }
        }
        /// <summary>
        /// Maps a slot index to its Image and IsVideo pair; an index outside 0 to 4 is ignored.
        /// </summary>
        private void SetImageUrl(int i, List<PostFileData> imageList)
        {

            switch (i)
            {
                case 0:
                    Image1 = GetImageUrl(i, imageList);
                    IsVideo1 = GetImageIsVideo(i, imageList);
                    break;
                case 1:
                    Image2 = GetImageUrl(i, imageList);
                    IsVideo2 = GetImageIsVideo(i, imageList);
                    break;
                case 2:
                    Image3 = GetImageUrl(i, imageList);
                    IsVideo3 = GetImageIsVideo(i, imageList);
                    break;
                case 3:
                    Image4 = GetImageUrl(i, imageList);
                    IsVideo4 = GetImageIsVideo(i, imageList);
                    break;
                case 4:
                    Image5 = GetImageUrl(i, imageList);
                    IsVideo5 = GetImageIsVideo(i, imageList);
                    break;
            }
        }

        /// <summary>
        /// In a moment room the URL is the note domain plus CreatorId, a slash and the thumbnail
        /// id, or the object id when the thumbnail id is empty; for creator 42 and thumbnail "t1"
        /// the path part is "42/t1". Elsewhere DataManager gives a local post file path, with
        /// ".png" appended when a thumbnail id exists. Past the end of the list the result is "".
        /// </summary>
        private string GetImageUrl(int i, List<PostFileData> imageList)
        {
            string url = "";
            if (imageList.Count > i)
            {
                if (CommonUtil.IsMomentRoomId(RoomId))
                {
                    url = ServerConstant.GetPresistenceNoteDomain() + CreatorId.ToString() + "/" + ((imageList[i].ThumbObjId.Equals("")) ?
                                imageList[i].ObjectId : imageList[i].ThumbObjId);
                }
                else
                {
                    url = (imageList[i].ThumbObjId is null || imageList[i].ThumbObjId.Length == 0) ?
                        DataManager.GetInstance().GetPostFilePath(imageList[i].ObjectId, imageList[i].FileName)
                        : DataManager.GetInstance().GetPostFilePath(imageList[i].ThumbObjId, imageList[i].FileName) + ".png";
                }
            }

            return url;
        }
        /// <summary>
        /// Only moment rooms can yield a video, and there any non-empty thumbnail id counts as one;
        /// in other rooms and past the end of the list the result is false.
        /// </summary>
        private bool GetImageIsVideo(int i, List<PostFileData> imageList)
        {
            bool isVideo = false;
            if (imageList.Count > i)
            {
                if (CommonUtil.IsMomentRoomId(RoomId))
                {
                    isVideo = !imageList[i].ThumbObjId.Equals("");
                }
                else
                {
                    isVideo = false;
                }

            }

            return isVideo;
        }
        /// <summary>
        /// Replaces the uploader list, building each UserData from an item and the note's RoomId.
        /// </summary>
        void LoadUploader(JsonArray uploaders)
        {
            UploadUsers.Clear();
            foreach (JsonNode item in uploaders)
            {
                UploadUsers.Add(new UserData(item as JsonObject, RoomId));
            }
        }
        /// <summary>
        /// Rebuilds ImageList and FileList from the attachment array. A file counts as an image if
        /// its name passes the image check or it has a thumbnail id of at least five characters;
        /// images may be flagged as the cover and, for file-type notes, get their uploader's
        /// thumbnail path and display name.
        /// </summary>
        void LoadFiles(JsonArray fileList, long creatorId, string creatorName, string cover = "")
        {
            ImageList.Clear();
            FileList.Clear();

            for (int i = 0; i < fileList.Count; i++)
            {
                JsonObject fileObj = fileList[i] as JsonObject;

                // A file without its own room id inherits the note's RoomId, then the text is
                // parsed to a long.
                long roomId = CommonUtil.ParseToLong(CommonUtil.GetStringFromJson(fileObj, KEY_FILE_ROOMID, RoomId));
                string objectId = fileObj[KEY_FILE_OBJECTID].ToString();
                // UploadNoteUtil.GetNoteFilesJArray writes the name in Base64, its size in pixels and its creator's id
                string fileName = SecureUtil.DecodeBase64(CommonUtil.GetStringFromJson(fileObj, DataConstant.JSON_KEY_FILE_NAME, ""));
                long size = CommonUtil.ParseToLong(fileObj[KEY_FILE_SIZE].ToString());
                long createTime = CommonUtil.ParseToLong(fileObj[KEY_FILE_CREATETIME].ToString());

                // Missing dimensions fall back to the default thumbnail size; the values are also
                // copied into ImageSize, which SetImagePanel reads for layout.
                int width = CommonUtil.GetIntFromJson(fileObj, DataConstant.JSON_KEY_FILE_WIDTH, FileImage.DEFAULT_THUMBNAIL_WIDTH);
                int height = CommonUtil.GetIntFromJson(fileObj, DataConstant.JSON_KEY_FILE_HEIGHT, FileImage.DEFAULT_THUMBNAIL_HEIGHT);
                // Each file's creator id and name default to the note's creator when the file
                // object lacks them.
                long creatorIdStr = CommonUtil.GetLongFromJson(fileObj, DataConstant.JSON_KEY_CREATOR_ID, creatorId);

                string creatorDisplayName = CommonUtil.GetStringFromJson(fileObj, KEY_FILE_CREATOR_NAME, creatorName);

                PostFileData postFileData = new PostFileData(roomId, objectId,
                    CommonUtil.GetStringFromJson(fileObj, KEY_FILE_CREATOR_NAME, ""), creatorIdStr, creatorDisplayName,
                    fileName, size, width, height, createTime, CommonUtil.GetStringFromJson(fileObj, KEY_FILE_THUMBNAIL_OBJECTID, ""), "");

                postFileData.ImageSize.Width = width;
                postFileData.ImageSize.Height = height;

                if (CommonUtil.SimpleCheckFileIsImage(postFileData.FileName) || postFileData.ThumbObjId.Length >= 5)
                {
                    string creatroName = creatorDisplayName;
                    string creatorThumPath = "";

                    // Only an image whose ObjectId equals the non-empty cover id is flagged;
                    // non-image files are never checked.
                    if (cover != "" && cover == postFileData.ObjectId)
                    {
                        postFileData.IsCover = true;
                    }

                    if (Type == NOTE_TYPE_FILE)
                    {
                        // The file's creator name is matched against each uploader's UserName, and
                        // the first match supplies the thumbnail path and display name; with no
                        // match the path stays empty.
                        UserData uploadUser = UploadUsers.Where(x => x.UserName == creatorDisplayName).FirstOrDefault();
                        if (uploadUser != null)
                        {
                            creatorThumPath = uploadUser.ThumbPath;
                            creatroName = uploadUser.DisplayName;
                            // Counts, on the matched uploader, how many image files belong to
                            // them.
                            uploadUser.IntParam1++;
                        }
                    }

                    postFileData.CreatorThumbPath = creatorThumPath;
                    postFileData.CreatorDisplayName = creatroName;
                    ImageList.Add(postFileData);
                }
                else
                {
                    // Non-image files keep the creator name read from the file and get neither
                    // cover nor uploader handling.
                    FileList.Add(postFileData);
                }
            }
        }

        /// <summary>
        /// Decodes Payload with RoomId into JSON text and reads the message, zip password and parse
        /// mode from it. Any failure, such as a decode error or text that is not a JSON object, is
        /// swallowed and leaves the previous values in place.
        /// </summary>
        private void HandleMediaInfo()
        {
            try
            {

                string info = CommonUtil.DecodePost(Payload, RoomId);
                JsonObject infoObject = JsonNode.Parse(info) as JsonObject;
                Msg = CommonUtil.GetStringFromJson(infoObject, KEY_MEDIAINFO_MSG, "");
                ZipPassword = CommonUtil.GetStringFromJson(infoObject, KEY_MEDIAINFO_PASSWORD, "");
                ParseMode = CommonUtil.GetStringFromJson(infoObject, KEY_MEDIAINFO_MODE, "");

                // A link preview is taken only when its title is non-empty; otherwise the earlier
                // preview properties and ParseLinkData remain as they were.
                if (infoObject[KEY_MEDIAINFO_PARSETEXT] != null)
                {
                    JsonObject parseText = CommonUtil.GetJsonObjectFromJson(infoObject, KEY_MEDIAINFO_PARSETEXT);
                    // The preview is stamped with the current time in milliseconds when it is
                    // built, not with the note's time.
                    UrlLinkData parseData = new UrlLinkData(CommonUtil.GetStringFromJson(parseText, KEY_POST_PREVIEWTITLE, ""),
                                       CommonUtil.GetStringFromJson(parseText, KEY_POST_PREVIEWDESC, ""),
                                       CommonUtil.GetStringFromJson(parseText, KEY_POST_PREVIEWURL, ""),
                                       CommonUtil.GetStringFromJson(parseText, KEY_POST_PREVIEWIMAGEURL, ""),
                                       TimeUtil.GetCurrentMilliseconds());

                    if (parseData != null && parseData.PreviewTitle.Length > 0)
                    {
                        ParseLinkData = parseData;
                        PreviewUrlTitle = parseData.PreviewTitle;
                        PreviewUrlDesc = parseData.PreviewDesc;
                        PreviewUrlImage = parseData.PreviewImgUrl;
                        PreviewUrlImageFailed = false;
                    }

                }

            }
            catch (Exception) { }
        }
        /// <summary>
        /// Builds a one-line summary for logs; Payload is read with the null-conditional operator
        /// so a missing payload prints as empty, and any exception returns an empty string.
        /// </summary>
        public override string ToString()
        {
            string stringBuilder = "";
            try
            {
                return "NoteId:" + NoteId + ",RoomId:" + RoomId + ",CreatorId:" + CreatorId + ",CreatorName:" +
                            CreatorName + "payload:" + Payload?.ToString() + ",Class:" + Class + ",CreateTime:" + CreateTime +
                            ",ModifyTime:" + ModifyTime + ",CoverImage:" + stringBuilder + ",Msg:" + Msg + ",IsOwnerAccount:" + IsOwnerAccount +
                            ",LikeCount:" + LikeCount + ",IsLiked:" + IsLiked + "]";
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
