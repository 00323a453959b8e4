/*
 * Holds message JSON keys, save-dialog outcomes and resource keys. It also has two paths built on
 * every read: the image temp folder from ZipUtil and, in Api, the profile image address template.
 */
using System.IO;

namespace LorraRex.Util
{
    public class Constant
    {
        // メッセージのJSONのキー
        public const string CONTENT = "cannotDownload";
        public const string LOCALPATH = "localPath";
        public const string ORIPATH = "oriPath";
        public const string TEXT_KEY = "text";
        public const string FULL_MSG_KEY = "full_msg";
        public const string SLIDE_ADDR_KEY = "slide_addr";
        public const string POSTKEY = "post_key";
        public const string ID = "id";
        public const string TO_KEY = "to";
        public const string MTS_KEY = "mts";
        public const string GTS_KEY = "gts";
        public const string PTS_KEY = "pts";
        public const string PTSE_KEY = "ptse";
        public const string CTA_KEY = "cta";
        public const string CDI_KEY = "cdi";
        public const string GGRP_KEY = "ggrp";
        public const string ACTION_KEY = "action";
        public const string KEY_USER = "account";

        // 同期削除のグループのトークルーム名の接頭辞
        public const string TABLE_NAME_GROUP_MESSAGE = Common.CHATROOM_PREFIX_GROUP;

        // 保存先の選択の結果(OpenFileUtil.SaveFileAs)
        public const string SaveFileOperateFail = OpenFileUtil.LOCATION_ERROR;
        /// <summary>
        /// Same text as Constants.OPERATE_CANCEL, while the failure outcome is whatever
        /// OpenFileUtil.LOCATION_ERROR holds.
        /// </summary>
        public const string SaveFileOperateCancel = "CANCEL";

        // フィードバックの説明の月数
        public const int MONTH_LIMIT = 3;

        // 画面の文字列(言語の辞書のキー)
        public const string TitleEditDisplayName_NAME = "TitleEditDisplayName";

        // 画像の一時フォルダ
        public static string ImgDir
        {
            // A property rather than a constant, so ZipUtil.GetTempPath runs again on each read.
            get { return ZipUtil.GetTempPath("img"); }
        }

        public class Api
        {
            // メンバーのプロフィール画像({0}はユーザーID)
            public static string AVATAR_PATH
            {
                // The trailing "{0}" makes the result a format, so string.Format(AVATAR_PATH,
                // userId) puts the user id after the photo domain and user folder. The domain is
                // fetched on every read.
                get { return ServerConstant.GetPhotoS3Domain() + FileManager_S3_USER_FOLDER + "{0}"; }
            }

            private const string FileManager_S3_USER_FOLDER = LorraRex.Api.Account.FileManager.S3_USER_FOLDER;
        }
    }
}
