/*
 * Lets the user crop an image and then acts on the crop according to PortraitType. For group and
 * personal portraits it compresses the crop, uploads the compressed copy, and on success reads the
 * returned key, records it, and stores the uncompressed crop under that key in a per-group or
 * per-account folder. It then deletes the temporary files, announces the change through
 * WeakReferenceMessenger and an MQTT event, and closes the window on the UI thread. For
 * create-group and anonymous types it sends both file paths to listeners without uploading and
 * closes at once. PortraitType must be set before the crop button is clicked, and group types need
 * a GroupInfo passed as param.
 */
using LorraRex.Util;
using System;
using System.Windows;
using System.Windows.Input;
using System.IO;
using LorraRex.DB.Data;
using LorraRex.Data;
using System.Threading;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using LorraRex.Mqtt.Event;

namespace LorraRex
{
    /// <summary>
    /// CropImageWindow.xaml 的互動邏輯
    /// </summary>
    public partial class CropImageWindow : Window
    {
        /// <summary>
        /// Selects the branch taken in Button_Click; with UnSet no branch matches, so the cropped
        /// and compressed files are created but nothing else happens and the window stays open.
        /// </summary>
        public enum ImageType
        {
            UnSet,
            GroupPortrait,
            PersonalPortrait,
            CreateGroupPortrait,
            AnonymousRoomPortrait,
            AnonymousPersonalPortrait,
            GroupPortraitBySetting
        }
        public ImageType PortraitType { get; set; }
        /// <summary>
        /// Tags carried by DataAction messages; this window itself sends only CropImage and
        /// CropUserImage.
        /// </summary>
        public enum DataActionType
        {
            CropImage,
            CropUserImage,
            SetBasicUI,
            JoinAnnonymous
        }
        /// <summary>
        /// Read only by the group portrait branches, which cast it with as to GroupInfo.
        /// </summary>
        private object param;



        /// <summary>
        /// Overload for group portrait types, whose branch needs the GroupInfo passed here as
        /// param.
        /// </summary>
        public CropImageWindow(String file, object param)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.cropControl.SetImagePath(file);
            this.param = param;
            
            this.AppIcon = "\\AlbefenAppIcon.ico";
        }

        /// <summary>
        /// Overload without param, enough for the personal, create-group and anonymous types
        /// because their branches never read param.
        /// </summary>
        public CropImageWindow(String file)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            this.cropControl.SetImagePath(file);

            this.AppIcon = "\\AlbefenAppIcon.ico";
        }
        /// <summary>
        /// Message sent through WeakReferenceMessenger; Param is a string array holding the saved
        /// thumbnail path for GroupPortraitBySetting, or the uncompressed crop path followed by the
        /// compressed path for the anonymous types.
        /// </summary>
        public class DataAction
        {
            public DataActionType Type { get; set; }
            public object Param { get; set; }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

 
       
        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string path = cropControl.CropImage();
            // An empty result from CropImage means no file was produced, so nothing is compressed
            // or sent.
            if (path == "") return;

            // Only the compressed copy is uploaded; the uncompressed crop at path is the file kept
            // locally under the returned key.
            string compressPath = ImageUtil.CompressThumb(path,100);
            if (this.PortraitType == ImageType.GroupPortrait || this.PortraitType == ImageType.GroupPortraitBySetting)
            {
                LorraRex.DB.Data.GroupInfo groupInfo = this.param as LorraRex.DB.Data.GroupInfo;
                new Api.Account.FileManager().UploadGroupPortrait(DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    groupInfo.ID,
                    compressPath,
                    (data) =>
                    {
                        // The success payload is a JSON object whose "key" names the stored
                        // portrait and becomes the local file name, e.g. key "abc" for group 42
                        // gives the folder path plus "\42\abc.png".
                        System.Text.Json.Nodes.JsonObject payload = System.Text.Json.Nodes.JsonObject.Parse(data.ToString()) as System.Text.Json.Nodes.JsonObject;
                        string key = payload["key"].ToString();

                        string folder = DataManager.GetInstance().GetFolder() + "\\" + groupInfo.ID.ToString();
                        string thumbPath = Path.Combine(folder, key + ".png");

                        // Database, file and messaging work runs on a thread-pool thread, so
                        // closing the window is sent back through DispatcherUtil, because a WPF
                        // window can only be closed on its own thread.
                        ThreadPool.QueueUserWorkItem((object o) =>
                        {
                            DBManager.GetInstance().UpdateGroupPhotoKey(groupInfo.ID, key);

                            // Updates the cached group object as well as the database so both hold
                            // the new key.
                            DataManager.GetInstance().GetGroupInfo(groupInfo.ID).PhotoKey = key;
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }

                            // The crop is copied before the originals are deleted, so the image
                            // exists in at least one place at every step.
                            File.Copy(path, thumbPath);
                            File.Delete(path);
                            File.Delete(compressPath);

                            // The settings flow gets a DataAction, while the group-editing flow
                            // gets an action for its own view model.
                            if (this.PortraitType == ImageType.GroupPortraitBySetting)
                            {
                                WeakReferenceMessenger.Default.Send(new DataAction() { Type = DataActionType.CropImage, Param = new String[] { thumbPath } });
                            }
                            else
                            {
                                WeakReferenceMessenger.Default.Send(new ViewModel.EditGroupWindowViewModel.EditGroupWindowAction()
                                {
                                    Type = ViewModel.EditGroupWindowViewModel.EditGroupWindowActionType.SetProtrarte,
                                    Param = thumbPath
                                });
                            }
                            MqttEvent.GetInstance().DipatchPhotoChange(groupInfo.ID.ToString(), key, true, false);
                            DispatcherUtil.BeginInvoke(() => { this.Close(); }, 0);
                        });
                    },
                    (data) =>
                    {
                        // On failure only an error message is shown; the window stays open and the
                        // temporary files are kept.
                        MessageBox.Show(Application.Current.Resources["SYSTEM_ERROR"].ToString());
                    },null);
            }
            else if (this.PortraitType == ImageType.PersonalPortrait)
            {
                
                new Api.Account.FileManager().UploadPortrait(DataManager.GetInstance().GetAccount(),
                    DataManager.GetInstance().GetSetting(SettingKeys.Token),
                    compressPath,
                    (data) =>
                    {
                        System.Text.Json.Nodes.JsonObject payload = System.Text.Json.Nodes.JsonObject.Parse(data.ToString()) as System.Text.Json.Nodes.JsonObject;
                        string key = payload["key"].ToString();

                        // Personal portraits are stored in a folder named after the account
                        // instead of a group ID.
                        string folder = DataManager.GetInstance().GetFolder() + "\\" + DataManager.GetInstance().GetAccount();
                        string thumbPath = Path.Combine(folder, key + ".png");

                        ThreadPool.QueueUserWorkItem((object o) =>
                        {
                            // The personal key is saved as a setting rather than on a group
                            // record.
                            DBManager.GetInstance().SetSetting(SettingKeys.PortraitKey, key);
                            if (!Directory.Exists(folder))
                            {
                                Directory.CreateDirectory(folder);
                            }

                            File.Copy(path, thumbPath);
                            File.Delete(path);
                            File.Delete(compressPath);
                            MqttEvent.GetInstance().DispatchPortraitChange();
                            DispatcherUtil.BeginInvoke(() => { this.Close(); }, 0);
                        });
                    },
                    (data) =>
                    {
                        MessageBox.Show(Application.Current.Resources["SYSTEM_ERROR"].ToString());
                    }, null);
            }
            else if (this.PortraitType == ImageType.CreateGroupPortrait || this.PortraitType == ImageType.AnonymousRoomPortrait || this.PortraitType == ImageType.AnonymousPersonalPortrait)
            {
                // No upload happens here; the receiver gets both the uncompressed and compressed
                // paths and handles both files, and the close runs directly because a button click
                // is already on the UI thread.
                String[] retVal = new String[] { path, compressPath };
                if (this.PortraitType == ImageType.CreateGroupPortrait)
                {
                    WeakReferenceMessenger.Default.Send(new Util.NewMvvmAction.CreateGroupWindowAction()
                    {
                        Type = Util.NewMvvmAction.CreateGroupWindowActionType.CropImage,
                        Param = retVal
                    });
                }
                else if (this.PortraitType == ImageType.AnonymousRoomPortrait)
                {
                    WeakReferenceMessenger.Default.Send(new DataAction() { Type = DataActionType.CropImage, Param = retVal });
                }
                else if (this.PortraitType == ImageType.AnonymousPersonalPortrait)
                {
                    WeakReferenceMessenger.Default.Send(new DataAction() { Type = DataActionType.CropUserImage, Param = retVal });
                }

                this.Close();
            }
        }
        public String AppIcon
        {
            get; set;
        }

        /// <summary>
        /// DragMove lets the custom bar move the window; it requires the left button to be held,
        /// and any exception is logged under the LoginWindow type instead of being raised.
        /// </summary>
        private void topOrangeBar_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception ex)
            {
                LorraRex.Util.LogUtil.GetInstance().Debug(typeof(LoginWindow), ex.StackTrace);

            }
        }
    }

}
