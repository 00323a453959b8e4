/*
 * Collects the parts of a new kanban card (title, content, target list, due time, delegates, tags,
 * checklist items, attached files and cover) and submits it to the server. On OK, a thread-pool
 * worker either posts the card at once or, when files are attached, first requests one presigned
 * link per file. It then uploads the files one after another, chaining through the shared
 * UploadIndex and FileObjectIds fields, and posts the card with the collected object keys. Every
 * server callback posts its UI work through DispatcherUtil, closes the modal progress dialog, and
 * then either raises a card-created event and closes the window or shows an error. NowGrid records
 * the checklist row being edited, so that clicks, Escape and new-item actions can end that edit.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Data;
using LorraRex.Mqtt;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Win32;
using Microsoft.Toolkit.Uwp.Notifications;

namespace LorraRex.Views
{
    /// <summary>
    /// CreateKanbanCardWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CreateKanbanCardWindow : Window, IDisposable
    {
        /// <summary>
        /// Upper bound on attachments, checked by the file picker and the drag-and-drop path. It is
        /// also used as the maximum number of checklist items taken from one multi-line paste.
        /// </summary>
        private const int MAX_KANBAN_FILE_COUNT = 10;
        private CreateKanbanCardViewModel viewModel;
        /// <summary>
        /// Due time compared against TimeUtil.GetNowTime. Zero means no due time:
        /// ClearExpireDate_Click sets it back to zero, and ShowDuoTimeDialog then shows empty text.
        /// </summary>
        private long ExpireTime = 0;
        /// <summary>
        /// Set by ShowDuoTimeDialog, and true only when the chosen due time is positive and the
        /// dialog's notify switch was checked.
        /// </summary>
        private bool NeedCalendarMessage = false;
        /// <summary>
        /// Object keys of the uploaded files, appended in upload order so that entry i belongs to
        /// fileList[i]. GetPresignedKanbanFileLinks clears the list before each upload run.
        /// </summary>
        private List<string> FileObjectIds = new List<string>();

        /// <summary>
        /// Index of the next file to upload. It is shared by the chained thread-pool callbacks in
        /// UploadPresignedKanbanFiles and reset to 0 when the presigned links arrive.
        /// </summary>
        private int UploadIndex = 0;
        private long KanbanId;
        /// <summary>
        /// The list the card is created in. It starts as the constructor argument and changes when
        /// the user picks another list from the board menu. Both this value and KanbanId are sent
        /// with the request.
        /// </summary>
        private long BoardId;
        private string RoomId;
        /// <summary>
        /// BoardTitles and BoardIds are parallel lists: the same index gives a list's title and its
        /// id. SetTitle and both board menus depend on that pairing.
        /// </summary>
        private List<string> BoardTitles;
        private List<long> BoardIds;
        /// <summary>
        /// Modal ProgressDialog opened by btnOk_Click. Every completion path of the upload and post
        /// calls closes it if it is set.
        /// </summary>
        private Window progressDialog = null;
        /// <summary>
        /// The delegate-info popup that is currently open, so that a later click, the close handler
        /// or any mouse press on the window can close it.
        /// </summary>
        private Popup EditPopup = null;
        /// <summary>
        /// Grid of the checklist row last clicked or put into title editing. Handlers cast its
        /// DataContext to CheckListItemData and set it back to null once the edit ends.
        /// </summary>
        private Grid NowGrid;
        /// <summary>
        /// Object key of the uploaded file flagged as cover. When it is non-empty it is sent
        /// instead of viewModel.ViewCoverObject.
        /// </summary>
        private string CoverCoverObject = "";
        

        /// <summary>
        /// Variant for a single item. addToCardText becomes the title, and at most one existing
        /// file is attached. A non-empty defaultName makes the attachment a copy in the temp folder
        /// under that name.
        /// </summary>
        public CreateKanbanCardWindow(long kanbanId, long boardId, string roomId, List<string> boardTitles, List<long> boardIds, string addToCardText, string addFilePath, string defaultName)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            // Clears temp copies left by earlier windows. It must run before CopyToTempPath below,
            // or it would delete the copy just made for this card.
            CheckDeleteTemp();
            this.viewModel = new CreateKanbanCardViewModel();
            this.DataContext = this.viewModel;
            this.RoomId = roomId;
            this.BoardTitles = boardTitles;
            this.BoardIds = boardIds;

            this.KanbanId = kanbanId;
            this.BoardId = boardId;
            this.BoardTitles = boardTitles;
            this.BoardIds = boardIds;
            this.SetTitle();
            // SetTitle needs BoardId and both lists set first. InitKanbanCard replaces FileList
            // with an empty collection, so the file assignment below has to come after it.
            this.InitKanbanCard();
            // Removed again in OnClosed. While subscribed, a language change closes this window.
            MqttEvent.GetInstance().OnChangeLanguage += CreateKanbanCardWindow_OnChangeLanguage;

            viewModel.TitleTxt = addToCardText;
            if (addFilePath.Length > 0 && File.Exists(addFilePath))
            {
                ObservableCollection<EditPostFile> fileList = new ObservableCollection<EditPostFile>();
                // An empty defaultName attaches the original file in place; otherwise a renamed
                // copy is attached.
                if (defaultName.Equals(""))
                {
                    fileList.Add(new EditPostFile(addFilePath,true));
                }
                else
                {
                    string path = CopyToTempPath(addFilePath, defaultName);
                    fileList.Add(new EditPostFile(path,true));
                }
                viewModel.FileList = fileList;                
            }

            // These handlers only show the length alert during a paste; OnClosed detaches them.
            DataObject.AddPastingHandler(txtTitle, this.OnTitlePaste);
            DataObject.AddPastingHandler(txtContent, this.OnContentPaste);

        }
        /// <summary>
        /// Variant for several items: every non-empty text is appended to the card content, and
        /// every existing path is attached. defaultName is indexed in parallel with addFilePath.
        /// </summary>
        public CreateKanbanCardWindow(long kanbanId, long boardId, string roomId, List<string> boardTitles, List<long> boardIds, List<string> addToCardText, List<string> addFilePath, List<string> defaultName)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            CheckDeleteTemp();
            this.viewModel = new CreateKanbanCardViewModel();
            this.DataContext = this.viewModel;
            this.RoomId = roomId;
            this.BoardTitles = boardTitles;
            this.BoardIds = boardIds;

            this.KanbanId = kanbanId;
            this.BoardId = boardId;
            this.BoardTitles = boardTitles;
            this.BoardIds=boardIds;
            this.SetTitle();
            this.InitKanbanCard();
            MqttEvent.GetInstance().OnChangeLanguage += CreateKanbanCardWindow_OnChangeLanguage;

            // Newlines are written only after non-empty items that are not the last index. For
            // example, ["a", "", "b"] gives "a", newline, "b", while ["a", "b", ""] leaves a
            // trailing newline after "b".
            for (int i = 0; i < addToCardText.Count; i++)
            {
                if (addToCardText[i].Length > 0)
                {
                    viewModel.ContentTxt += addToCardText[i];
                    if (i != addToCardText.Count - 1)
                    {
                        viewModel.ContentTxt += Environment.NewLine;
                    }
                }
            }
            ObservableCollection<EditPostFile> fileList = new ObservableCollection<EditPostFile>();
            for (int i = 0; i < addFilePath.Count; i++)
            {
                if (addFilePath[i].Length > 0 && File.Exists(addFilePath[i]))
                {
                    if (defaultName[i].Equals(""))
                    {
                        fileList.Add(new EditPostFile(addFilePath[i],true));
                    }
                    else
                    {
                        string path = CopyToTempPath(addFilePath[i], defaultName[i]);
                        fileList.Add(new EditPostFile(path,true));
                    }

                }
            }
            // FileList is replaced only when at least one path was attached, so the empty
            // collection from InitKanbanCard otherwise stays.
            if (fileList.Count > 0) {   
                viewModel.FileList = fileList; 
            }

            DataObject.AddPastingHandler(txtTitle, this.OnTitlePaste);
            DataObject.RemovePastingHandler(txtContent, this.OnContentPaste);

        }

        /// <summary>
        /// Variant with a preset title and no content or files.
        /// </summary>
        public CreateKanbanCardWindow(long kanbanId, long boardId, string roomId, List<string> boardTitles, List<long> boardIds,string defaultTitle)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            CheckDeleteTemp();
            this.viewModel = new CreateKanbanCardViewModel();
            this.DataContext = this.viewModel;
            this.RoomId = roomId;
            this.BoardTitles = boardTitles;
            this.BoardIds = boardIds;

            this.KanbanId = kanbanId;
            this.BoardId = boardId;
            this.BoardTitles = boardTitles;
            this.BoardIds = boardIds;
            // Set before InitKanbanCard. That method resets only the files, delegates and tags, so
            // the title survives.
            this.viewModel.TitleTxt = defaultTitle;
            this.SetTitle();
            this.InitKanbanCard();
            MqttEvent.GetInstance().OnChangeLanguage += CreateKanbanCardWindow_OnChangeLanguage;
            DataObject.AddPastingHandler(txtTitle, this.OnTitlePaste);
            DataObject.RemovePastingHandler(txtContent, this.OnContentPaste);
        }

        /// <summary>
        /// A language change closes the window rather than relabelling it.
        /// </summary>
        private void CreateKanbanCardWindow_OnChangeLanguage()
        {
            this.Close();

        }

        /// <summary>
        /// Detaching from the MqttEvent singleton matters: the event would otherwise keep a
        /// reference to this closed window and call Close on it after later language changes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            MqttEvent.GetInstance().OnChangeLanguage -= CreateKanbanCardWindow_OnChangeLanguage;
            DataObject.RemovePastingHandler(txtTitle, this.OnTitlePaste);
            DataObject.RemovePastingHandler(txtContent, this.OnContentPaste);
            base.OnClosed(e);
        }

        /// <summary>
        /// Deletes the PostLetsTEMP folder and its contents from the account's Temp folder. The
        /// per-account folder is used unless the account name is empty. Any IO failure is swallowed
        /// so the window still opens.
        /// </summary>
        void CheckDeleteTemp()
        {
            try
            {
                string accountName = DataManager.GetInstance().GetAccount();
                string folder = ((accountName == "") ? DataManager.GetInstance().GetFolder() : DataManager.GetInstance().GetFolder(accountName)) + "\\Temp";
                string path = System.IO.Path.Combine(folder, "PostLetsTEMP");
                if (System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.Delete(path, true);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Copies the file into the temp folder as defaultName plus the source extension. If that
        /// name is taken, a counter is tried until a name is free. For example, "report" with
        /// "x.png", when report.png exists, gives report_0.png, then report_1.png. If the copy
        /// fails, the original path is returned so the file is still attached.
        /// </summary>
        string CopyToTempPath(string filePath, string defaultName)
        {
            string folder = GetTempPath();
            string toPath = Path.Combine(folder, defaultName + GetImageFileExt(filePath));
            int n = 0;
            while (File.Exists(toPath)) { 
                toPath = Path.Combine(folder, defaultName + "_"+n.ToString() + GetImageFileExt(filePath));
                n++;
            }
            try
            {
                File.Copy(filePath, toPath,true);
            }
            catch (System.Exception)
            {
                toPath = filePath;
            }
            return toPath;
        }
        /// <summary>
        /// Path.GetExtension returns an empty string for a file without an extension. The ".jpg"
        /// default is kept only when GetExtension throws.
        /// </summary>
        string GetImageFileExt(string filePath)
        {
            string ext = ".jpg";
            try
            {
                ext = Path.GetExtension(filePath);
            }
            catch (Exception)
            {
            }
            return ext;
        }
        /// <summary>
        /// Builds the same account Temp path as CheckDeleteTemp, creating Temp and PostLetsTEMP as
        /// needed. It returns the PostLetsTEMP path.
        /// </summary>
        public string GetTempPath()
        {
            string accountName = DataManager.GetInstance().GetAccount();
            string folder = ((accountName == "") ? DataManager.GetInstance().GetFolder() : DataManager.GetInstance().GetFolder(accountName)) + "\\Temp";
            if (!System.IO.Directory.Exists(folder))
            {
                System.IO.Directory.CreateDirectory(folder);
            }
            string path = System.IO.Path.Combine(folder, "PostLetsTEMP");
            if (!System.IO.Directory.Exists(path))
            {
                System.IO.Directory.CreateDirectory(path);
            }
            return path;
        }
        /// <summary>
        /// Shows the title at the index where BoardIds matches BoardId. If no id matches, InListTxt
        /// keeps its previous value.
        /// </summary>
        private void SetTitle()
        {
            for (int i = 0; i < this.BoardIds.Count; i++)
            {
                if (this.BoardIds[i] == this.BoardId)
                {
                    this.viewModel.InListTxt = this.BoardTitles[i];
                    break;
                }
            }
        }

        /// <summary>
        /// Releases no fields. It only forces garbage collection and waits for pending finalizers
        /// on the calling thread.
        /// </summary>
        public void Dispose()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();
        }
        /// <summary>
        /// Escape is handled in three steps. First it ends a checklist title edit. Otherwise, if a
        /// TextBox has keyboard focus, focus moves to the nearest focusable ancestor so that the
        /// box loses focus and the window stays open. Only when neither applies does the window
        /// close.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (NowGrid != null)
                {
                    if ((this.NowGrid.DataContext as CheckListItemData).IsEditingTitle)
                    {
                        (this.NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                        this.NowGrid = null;
                        return;
                    }
                }
                try
                {
                    IInputElement focusedControl = FocusManager.GetFocusedElement(this);
                    if (focusedControl != null && focusedControl.IsKeyboardFocused && focusedControl is TextBox)
                    {
                        TextBox textBox = focusedControl as TextBox;
                        FrameworkElement parent = (FrameworkElement)textBox.Parent;
                        // Walks up logical parents until it reaches a focusable element. If none
                        // is found, parent ends as null and focus in the scope is cleared.
                        while (parent != null && parent is IInputElement && !((IInputElement)parent).Focusable)
                        {
                            parent = (FrameworkElement)parent.Parent;
                        }
                        DependencyObject scope = FocusManager.GetFocusScope(textBox);
                        FocusManager.SetFocusedElement(scope, (IInputElement)parent);
                        return;
                    }
                }
                catch (Exception) { }
                this.btnClose_Click(sender, e);
            }
        }
        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Posts the card through AccountManager.KanbanPostCard. It runs on a worker thread, and
        /// its callbacks post all UI work through DispatcherUtil. The cover argument is the
        /// uploaded cover's object key when one was flagged; otherwise it is
        /// viewModel.ViewCoverObject, which is empty when no cover is set.
        /// </summary>
        private void CreateKanbanCard(String title, int color, String payload, long expire, bool needCalendarMessage, List<long> delegates, List<long> tagIds, JsonArray checkListArray, JsonArray fileArray = null)
        {
            AccountManager.GetInstance().KanbanPostCard(delegate (Object data)
            {
                var o = data as JsonObject;
                try
                {
                    int status = int.Parse(o[AccountManager.STATUS].ToString());
                    // Status 1 is success: the progress dialog closes, the card-created event is
                    // raised with this kanban and list, and the window closes.
                    if (status == 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (this.progressDialog != null)
                            {
                                this.progressDialog.Close();
                            }

                            MqttEvent.GetInstance().DispatchKanbanCardCreated(this.KanbanId, this.BoardId);

                            this.Close();
                        }, 0);
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (this.progressDialog != null)
                            {
                                this.progressDialog.Close();
                            }
                            // Status 31 opens the no-edit-permission dialog and 311 opens the ban
                            // dialog. Any other status is zero-padded to five digits, so 42 shows
                            // as "ERROR_CODE:00042".
                            if (status == 31)
                            {
                                ShowNoEditPermission();
                            }
                            else if (status == 311)
                            {
                                ShowCusBan();
                            }
                            else
                            {
                                this.ShowServiceErrorDialog("ERROR_CODE:" + status.ToString().PadLeft(5, '0'));
                            }
                        }, 0);
                    }
                }
                catch (Exception ex)
                {

                    // Reached when the response has no STATUS or it does not parse as an int. A
                    // generic error is shown and the exception is logged with KanbanId and
                    // BoardId.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (this.progressDialog != null)
                        {
                            this.progressDialog.Close();
                        }
                        this.ShowServiceErrorDialog("");
                        LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(Properties.Resources.TryCatchError, ex.Message, ex.StackTrace, this.KanbanId, this.BoardId));
                    }, 0);
                }
            }, delegate (Exception ee)
            {
                // Transport failure reported by AccountManager. It is handled like a parse failure
                // but logged with the ServiceError format.
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (this.progressDialog != null)
                    {
                        this.progressDialog.Close();
                    }
                    this.ShowServiceErrorDialog("");
                    LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(Properties.Resources.ServiceError, ee.Message, ee.StackTrace, this.KanbanId, this.BoardId));
                }, 0);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            this.KanbanId,
            this.BoardId,
            title,
            color,
            payload,
            -1,
            expire,
            needCalendarMessage,
            delegates,
            tagIds,
            checkListArray,
            fileArray, this.CoverCoverObject.Length >0? this.CoverCoverObject :viewModel.ViewCoverObject
            );
        }
        /// <summary>
        /// Starts the card with empty file, delegate and tag collections. The constructors then
        /// fill FileList and TitleTxt on top of this.
        /// </summary>
        private void InitKanbanCard()
        {
            ObservableCollection<KanbanDelegateData> delegateList = new ObservableCollection<KanbanDelegateData>();
            ObservableCollection<KanbanCardTag> tagList = new ObservableCollection<KanbanCardTag>();
            DispatcherUtil.Invoke(() =>
            {
                viewModel.FileList = new ObservableCollection<EditPostFile>();
                viewModel.DelegateList = delegateList;
                viewModel.TagList = tagList;
            });
        }

        /// <summary>
        /// Sub2 wraps a non-empty message in newlines. An empty message leaves Sub2 empty.
        /// </summary>
        private void ShowServiceErrorDialog(string errorMsg)
        {
            Window serverErrorDialog = new ServerErrorDialog(true)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Sub2 = (errorMsg != "") ? "\n" + errorMsg + "\n" : ""
            };
            serverErrorDialog.Owner = DialogUtil.FindOwnerWindow(this);
            serverErrorDialog.ShowDialog();
        }
        private void ShowNoEditPermission()
        {
            Window noDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["TempNoEditPermissionDialogTitle"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = Application.Current.Resources["TempNoEditPermissionDialogContent"].ToString()
            };
            noDialog.Owner = DialogUtil.FindOwnerWindow(this);
            noDialog.ShowDialog();
        }
        private void ShowCusBan()
        {
            Window banDialog = new SingleCustomDialog
            {
                Title = Application.Current.Resources["BannedDialogTitle"].ToString(),
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Text = string.Format(Application.Current.Resources["NameBanned"].ToString(), MqttManager.GetInstance().MqttClientId)
            };
            banDialog.Owner = DialogUtil.FindOwnerWindow(this);
            banDialog.ShowDialog();
        }
        /// <summary>
        /// Passes the current delegate names and an empty id list to the dialog as the same list
        /// objects. On OK, SetDelegateList rebuilds the delegates from those lists, pairing names
        /// and ids by index.
        /// </summary>
        private void EditDelegate_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            List<String> newDelegateList = new List<String>();
            List<String> oldList = new List<String>();
            foreach (KanbanDelegateData data in this.viewModel.DelegateList)
            {
                newDelegateList.Add(data.UserName);
            }
            List<long> delegateIdList = new List<long>();
            if (this.ShowSetDelegateDialog(newDelegateList, delegateIdList, this.RoomId))
            {
                this.SetDelegateList(newDelegateList, delegateIdList);
            }
        }
        /// <summary>
        /// Returns true when the counts differ or a name in delegateList is missing from oldList.
        /// For example, ["a","b"] against ["b","a"] gives false, and ["a","b"] against ["a","c"]
        /// gives true.
        /// </summary>
        private bool CheckHasDelegateChanged(List<String> delegateList, List<String> oldList)
        {
            if (delegateList.Count != oldList.Count)
            {
                return true;
            }
            foreach (string userName in delegateList)
            {
                if (!oldList.Contains(userName))
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Looks the contact up locally. If it is missing, the contact is added to the database
        /// with the user name in both name fields, and its profile is requested.
        /// </summary>
        private Contact GetOrCreateContact(string userName)
        {
            Contact contact = DataManager.GetInstance().GetContact(userName, false);
            if (contact == null)
            {
                contact = DBManager.GetInstance().AddContact(userName, userName, 0, "");
                Messages.GetMessageManager.GetInstance().GetUserProfile(userName);
            }
            return contact;
        }

        private void EditExpireDate_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Posted to the dispatcher so the modal dialog opens after this mouse handler has
            // returned.
            DispatcherUtil.BeginInvoke(() =>
            {
                this.ShowDuoTimeDialog();
            });

        }
        private void EditFile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                this.DoAddFile();
            });

        }
        /// <summary>
        /// DuoTimeDialog fills dueTimeList. An empty list means the user set nothing, and the
        /// current due time is kept. Otherwise element 0 becomes the due time, and a time before
        /// now marks the card overdue and prefixes the localized "Expired" text.
        /// </summary>
        private void ShowDuoTimeDialog()
        {
            List<long> dueTimeList = new List<long>();
            DuoTimeDialog dialog = new DuoTimeDialog(dueTimeList);
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            dialog.Owner = DialogUtil.FindOwnerWindow(this);
            dialog.ShowDialog();
            if (dueTimeList.Count > 0)
            {
                this.ExpireTime = dueTimeList[0];
                this.NeedCalendarMessage = this.ExpireTime > 0 && dialog.NotifyMemberSwitch.IsChecked.Value;
                this.viewModel.ExpireTxt = this.ExpireTime == 0 ? "" : MessageDateTimeConverter.GetKanbanCardExpireWithTimeString(this.ExpireTime);
                if (this.ExpireTime < TimeUtil.GetNowTime())
                {
                    this.viewModel.OverDueDate = true;
                    this.viewModel.ExpireTxt = Application.Current.Resources["Expired"].ToString() + " " + this.viewModel.ExpireTxt;
                }
                else
                {
                    this.viewModel.OverDueDate = false;
                }
            }
            // The dialog is disposed only after NotifyMemberSwitch has been read from it.
            dialog.Dispose();
        }
        private void EditBoardId_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Menu_BoardMenuOpening(sender, e);
        }
        /// <summary>
        /// Builds a menu of every list except the current one and entries with id 0, then opens it
        /// on the clicked element. For example, BoardIds [0,5,7] with BoardId 5 lists only 7.
        /// Picking an entry changes BoardId and refreshes the shown title.
        /// </summary>
        private void Menu_BoardMenuOpening(object sender, RoutedEventArgs e)
        {
            FrameworkElement fe = e.Source as FrameworkElement;
            e.Handled = true;
            System.Windows.Controls.ContextMenu cm = new System.Windows.Controls.ContextMenu();
            cm.PlacementTarget = this.txtInList;
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.HorizontalOffset = -10;
            for (int i = 0; i < this.BoardIds.Count; i++)
            {
                if (this.BoardIds[i] != this.BoardId && this.BoardIds[i] != 0)
                {
                    System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
                    mi.Header = this.BoardTitles[i];
                    // Copied into a local so that each click handler captures its own id. The
                    // shared loop variable would hold its final value by the time of the click.
                    long newBoardId = this.BoardIds[i];
                    mi.Click += delegate (object sender1, RoutedEventArgs e1)
                    {
                        this.BoardId = newBoardId;
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.SetTitle();
                        }, 0);
                    };
                    cm.Items.Add(mi);
                }
            }
            fe.ContextMenu = cm;
            fe.ContextMenu.IsOpen = true;
        }
        /// <summary>
        /// Same list menu as Menu_BoardMenuOpening, built by BuildMenu and attached to the button,
        /// positioned under txtInList.
        /// </summary>
        private void InList_Click(object sender, RoutedEventArgs e)
        {
            Button tm = sender as Button;
            tm.ContextMenu = BuildMenu();
            tm.ContextMenu.PlacementTarget = this.txtInList;
            tm.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            tm.ContextMenu.HorizontalOffset = -10;
            tm.ContextMenu.IsOpen = true;
        }

        private System.Windows.Controls.ContextMenu BuildMenu()
        {
            System.Windows.Controls.ContextMenu cm = new System.Windows.Controls.ContextMenu();
            for (int i = 0; i < this.BoardIds.Count; i++)
            {
                if (this.BoardIds[i] != this.BoardId && this.BoardIds[i] != 0)
                {
                    System.Windows.Controls.MenuItem mi = new System.Windows.Controls.MenuItem();
                    mi.Header = this.BoardTitles[i];
                    long newBoardId = this.BoardIds[i];
                    mi.Click += delegate (object sender1, RoutedEventArgs e1)
                    {
                        this.BoardId = newBoardId;
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            this.SetTitle();
                        }, 0);
                    };
                    cm.Items.Add(mi);
                }
            }
            return cm;
        }
        /// <summary>
        /// Returns true only when the dialog result is true; a null or false result counts as
        /// cancelled.
        /// </summary>
        private bool ShowSetDelegateDialog(List<string> delegateList, List<long> delegateIdList, string roomId)
        {
            Window dialog = new SetDelegateDialog(delegateList, delegateIdList, roomId)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            if (dialog.ShowDialog().GetValueOrDefault())
            {
                return true;
            }
            return false;
        }

        private void SetDelegateList(List<string> delegateList, List<long> delegateIdList)
        {
            ObservableCollection<KanbanDelegateData> newDelegateList = this.GetNewDelegateList(delegateList, delegateIdList);
            DispatcherUtil.BeginInvoke(() =>
            {
                this.viewModel.DelegateList = newDelegateList;
            }, 0);
        }

        /// <summary>
        /// Pairs names and ids by index, so delegateIdList must hold at least as many entries as
        /// delegateList. SetThumb is called on each entry before it is added.
        /// </summary>
        private ObservableCollection<KanbanDelegateData> GetNewDelegateList(List<string> delegateList, List<long> delegateIdList)
        {
            ObservableCollection<KanbanDelegateData> newDelegateList = new ObservableCollection<KanbanDelegateData>();
            for (int i = 0; i < delegateList.Count; i++)
            {
                KanbanDelegateData kanbanDelegateData = new KanbanDelegateData(delegateIdList[i], delegateList[i],"");
                kanbanDelegateData.SetThumb();
                newDelegateList.Add(kanbanDelegateData);
            }
            return newDelegateList;
        }

        /// <summary>
        /// Does nothing while the title is empty. The card values are captured here on the UI
        /// thread, and the network work is queued before ShowProgressDialog, because that call
        /// blocks until a callback closes the dialog.
        /// </summary>
        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            
            if (this.viewModel.TitleTxt.Length == 0) {
                return;
            }
            String title = this.viewModel.TitleTxt;
            // Content and room are combined into the card payload by CommonUtil.
            String payload = CommonUtil.CreateKanbanContentPayload(this.viewModel.ContentTxt, RoomId);
            long expire = this.ExpireTime;
            bool needCalendarMessage = this.NeedCalendarMessage;
            List<long> delegates = this.GetSelectedDelegates();
            List<long> tags = new List<long>();
            foreach (KanbanCardTag cardTag in this.viewModel.TagList)
            {
                tags.Add(cardTag.TagId);
            }
            JsonArray checkListArray = new JsonArray();
            // Only checklist titles are sent; the checked state of each item is not part of the
            // request.
            foreach (CheckListItemData checkListItemData in this.viewModel.CheckItemList)
            {
                checkListArray.Add(checkListItemData.Title);
            }

            ThreadPool.QueueUserWorkItem(delegate (Object o)
            {
                if(this.viewModel.FileList.Count > 0)
                {
                    GetPresignedKanbanFileLinks(this.viewModel.FileList, title, 0, payload, expire, needCalendarMessage, delegates, tags, checkListArray);
                }
                else
                {
                    this.CreateKanbanCard(title, 0, payload, expire, needCalendarMessage, delegates, tags, checkListArray);
                }

            });
            ShowProgressDialog();
        }

        /// <summary>
        /// Asks for fileList.Count presigned links. On status 1 it resets the upload cursor and key
        /// list, then starts the upload chain on a pool thread. Any other status shows the bare
        /// status number, and exceptions or transport errors show their message.
        /// </summary>
        private void GetPresignedKanbanFileLinks(ObservableCollection<EditPostFile> fileList, string title, int color, string payload, long expire, bool needCalendarMessage, List<long> delegates, List<long> tagIds, JsonArray checkListArray)
        {
            AccountManager.GetInstance().GetPresignedLink(delegate (Object data)
            {
                var o = data as JsonObject;
                try
                {
                    int status = int.Parse(o[AccountManager.STATUS].ToString());
                    if (status == 1)
                    {
                        JsonArray jArray = CommonUtil.GetJArrayFromJson(o, AccountManager.RESULT);
                        UploadIndex = 0;
                        FileObjectIds.Clear();
                        ThreadPool.QueueUserWorkItem(delegate (Object o)
                        {
                            UploadPresignedKanbanFiles(jArray, fileList, title, color, payload, expire, needCalendarMessage, delegates, tagIds, checkListArray);
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            if (this.progressDialog != null)
                            {
                                this.progressDialog.Close();
                            }
                            this.ShowServiceErrorDialog(status.ToString());
                        }, 0);
                    }
                }
                catch (Exception ex)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (this.progressDialog != null)
                        {
                            this.progressDialog.Close();
                        }
                        this.ShowServiceErrorDialog(ex.Message);
                    }, 0);
                }
            }, delegate (Exception ee)
            {
                DispatcherUtil.BeginInvoke(() =>
                {
                    if (this.progressDialog != null)
                    {
                        this.progressDialog.Close();
                    }
                    this.ShowServiceErrorDialog(ee.Message);
                }, 0);
            },
            DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            fileList.Count);
        }

        /// <summary>
        /// Uploads the file at UploadIndex with the link at the same index. Each success stores the
        /// form's key, advances the index and queues the next step, so uploads run strictly one
        /// after another. A failure closes the progress dialog, shows the error and ends the chain.
        /// With 3 files, the keys k0, k1, k2 are collected before the card is posted.
        /// </summary>
        private void UploadPresignedKanbanFiles(JsonArray jArray, ObservableCollection<EditPostFile> fileList, string title, int color, string payload, long expire, bool needCalendarMessage, List<long> delegates, List<long> tagIds, JsonArray checkListArray)
        {
            if (UploadIndex < jArray.Count)
            {
                var o = jArray[UploadIndex] as JsonObject;

                string url = ServerConstant.GetPresignedUrl();
                JsonObject fields = CommonUtil.GetJsonObjectFromJson(o, AccountManager.FIELDS);
                string filePath = fileList[UploadIndex].FilePath;
                string fileName = fileList[UploadIndex].FileName;

                FileManager fileManager = new FileManager();
                fileManager.UploadFileByPresignedLink(url, fields, filePath, fileName, delegate (Object result)
                {
                    // The presigned form's key is the object key under which this file is stored,
                    // and it is what the card request refers to.
                    string key = fields[AccountManager.KEY].ToString();
                    ThreadPool.QueueUserWorkItem(delegate (Object o)
                    {
                        FileObjectIds.Add(key);
                        UploadIndex++;
                        UploadPresignedKanbanFiles(jArray, fileList, title, color, payload, expire, needCalendarMessage, delegates, tagIds, checkListArray);
                    });
                }, delegate (Object result)
                {
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        if (this.progressDialog != null)
                        {
                            this.progressDialog.Close();
                        }
                        this.ShowServiceErrorDialog((result == null) ? "" : result.ToString());
                    }, 0);
                }, null);

            }
            else
            {
                // All uploads are done: each file becomes an object with its key, original name
                // and current size on disk.
                JsonArray fileArray = new JsonArray();
                for (int i = 0; i < jArray.Count; i++)
                {
                    FileInfo fileInfo = new FileInfo(fileList[i].FilePath);
                    long length = fileInfo.Length;
                    JsonObject o = new JsonObject
                    {
                        [AccountManager.OBJECT_ID] = FileObjectIds[i],
                        [AccountManager.ORG_FILE_NAME] = fileList[i].FileName,
                        [AccountManager.SIZE] = length,

                    };
                    fileArray.Add(o);

                    // If several files are flagged as cover, the last one sets CoverCoverObject.
                    if (fileList[i].IsCover)
                    {
                        this.CoverCoverObject = FileObjectIds[i];
                    }
                }
                ThreadPool.QueueUserWorkItem(delegate (Object o)
                {
                    this.CreateKanbanCard(title, color, payload, expire, needCalendarMessage, delegates, tagIds, checkListArray, fileArray);
                });

            }
        }

        /// <summary>
        /// Delegate user ids, in the order of DelegateList.
        /// </summary>
        private List<long> GetSelectedDelegates()
        {
            List<long> delegateIdList = new List<long>();
            foreach (KanbanDelegateData kanbanDelegateData in this.viewModel.DelegateList)
            {
                delegateIdList.Add(kanbanDelegateData.UserId);
            }
            return delegateIdList;
        }

        /// <summary>
        /// Id of the first selected color, or 0 when none is selected.
        /// </summary>
        private int GetSelectedColor()
        {
            int color = 0;
            foreach (AppColorData data in viewModel.ColorList)
            {
                if (data.IsSelected)
                {
                    color = data.ColorId;
                    break;
                }
            }
            return color;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void textEditContent_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
            }
        }

        /// <summary>
        /// The whole selection is rejected when it would push the total past MAX_KANBAN_FILE_COUNT.
        /// For example, 8 attached plus 3 picked shows the limit dialog and adds nothing, while 8
        /// plus 2 is accepted. A new collection is assigned so that the FileList property changes.
        /// </summary>
        void DoAddFile()
        {
            OpenFileDialog fileDlg = new OpenFileDialog();
            fileDlg.Multiselect = true;
            fileDlg.Filter = Properties.Resources.ImageType;

            if (fileDlg.ShowDialog().GetValueOrDefault())
            {
                if(fileDlg.FileNames.Length+ viewModel.FileList.Count > MAX_KANBAN_FILE_COUNT)
                {
                    this.ShowMaxSizeDialog();
                    return;
                }
                ObservableCollection<EditPostFile> fileList = new ObservableCollection<EditPostFile>(viewModel.FileList);
                foreach (string filePath in fileDlg.FileNames)
                {
                    fileList.Add(new EditPostFile(filePath,true));
                }
                viewModel.FileList = fileList;
            }
        }

        /// <summary>
        /// Posted to the dispatcher, with this window as owner.
        /// </summary>
        private void ShowMaxSizeDialog()
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                Window dialog = new SingleCustomDialog
                {
                    Title = Application.Current.Resources["FileExceedLimit"].ToString(),
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Text = Application.Current.Resources["FileLimitReminder"].ToString()
                };
                dialog.Owner = this;
                dialog.ShowDialog();
            }, 0);
        }

        /// <summary>
        /// Opens a clicked attachment with the shell. Failures to open are ignored.
        /// </summary>
        private void File_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 0)
            {
                return;
            }
            EditPostFile fileData = (sender as Grid).DataContext as EditPostFile;
            if (fileData == null)
            {
                return;
            }
            try
            {
                OpenFileUtil.OpenFile(fileData.FilePath);
            }
            catch (Exception ex)
            {
            }
        }

        private void CloseFile_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 0)
            {
                return;
            }
            // Removes the clicked attachment from the list.
            EditPostFile fileData = (sender as Image).DataContext as EditPostFile;
            if (fileData == null)
            {
                return;
            }

            viewModel.FileList.Remove(fileData);
        }

        /// <summary>
        /// cardTagList is set to viewModel.TagList itself, so the new collection created first is
        /// unused. KanbanSetTagDialog works on the live tag collection, and the assignment after it
        /// puts back the same instance.
        /// </summary>
        private void EditCardTag_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ObservableCollection<KanbanCardTag> cardTagList = new ObservableCollection<KanbanCardTag>();
            cardTagList = viewModel.TagList;
            Window dialog = new KanbanSetTagDialog(this.KanbanId, this.BoardId, cardTagList)
            {
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                Owner = DialogUtil.FindOwnerWindow(this)
            };
            dialog.ShowDialog();
            viewModel.TagList = cardTagList;
        }
        /// <summary>
        /// Ends any open row title edit and hides the new-item input.
        /// </summary>
        private void ButtonCheckListCancel_Click(object sender, RoutedEventArgs e)
        {
            if (this.NowGrid != null)
            {
                CheckListItemData checkListItemData = this.NowGrid.DataContext as CheckListItemData;
                checkListItemData.IsEditingTitle = false;
                this.NowGrid = null;
            }
            this.viewModel.IsAddNewItem = false;
        }

        /// <summary>
        /// Each item gets the current millisecond time as its id string. CheckItemCount is a
        /// separate property, so it is updated after every add.
        /// </summary>
        private void ButtonCheckListAdd_Click(object sender, RoutedEventArgs e)
        {
            CheckListItemData checkListItemData = new CheckListItemData(textEditCheckListItemTitle.Text, TimeUtil.GetCurrentMilliseconds().ToString());
            viewModel.CheckItemList.Add(checkListItemData);
            viewModel.CheckItemCount = viewModel.CheckItemList.Count;
            viewModel.IsAddNewItem = false;
        }

        /// <summary>
        /// Marks an item that was just checked by this click, so that the Click handler that
        /// follows leaves it checked.
        /// </summary>
        private void RadioButton_Checked(object sender, RoutedEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as RadioButton).DataContext as CheckListItemData;
            if (checkListItemData == null)
            {
                return;
            }
            checkListItemData.IsClickedTag = "1";
        }

        /// <summary>
        /// Makes the radio button toggle. A click that has just checked the item only clears the
        /// marker. A click on an already checked item raises no Checked event, finds the marker
        /// empty and unchecks the item.
        /// </summary>
        private void RadioButton_Click(object sender, RoutedEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as RadioButton).DataContext as CheckListItemData;
            if (checkListItemData == null)
            {
                return;
            }
            if (checkListItemData.IsClickedTag.Equals("1"))
            {
                checkListItemData.IsClickedTag = "";
                return;
            }
            if (checkListItemData.IsChecked)
            {
                checkListItemData.IsChecked = false;
            }
        }

        /// <summary>
        /// Clears the row's hover flag when the pointer leaves it.
        /// </summary>
        private void Grid_MouseLeave(object sender, MouseEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as Grid).DataContext as CheckListItemData;
            if (checkListItemData == null)
            {
                return;
            }
            checkListItemData.IsMouseOverGrid = false;
        }

        /// <summary>
        /// Sets the row's hover flag when the pointer enters it.
        /// </summary>
        private void Grid_MouseEnter(object sender, MouseEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as Grid).DataContext as CheckListItemData;
            if (checkListItemData == null)
            {
                return;
            }
            checkListItemData.IsMouseOverGrid = true;
        }

        /// <summary>
        /// Opens the row's Edit/Delete menu. The press is marked handled in both branches so it
        /// goes no further.
        /// </summary>
        private void CheckListItemMore_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            CheckListItemData checkListItemData = (sender as StackPanel).DataContext as CheckListItemData;
            if (checkListItemData == null)
            {
                e.Handled = true;
                return;
            }
            e.Handled = true;
            (sender as StackPanel).ContextMenu = BuildCheckListItemContextMenu(checkListItemData, sender);
            (sender as StackPanel).ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The StackPanel sender is captured so that Edit can find the row's grids from it later.
        /// </summary>
        private ContextMenu BuildCheckListItemContextMenu(CheckListItemData checkListItemData, object sender)
        {
            ContextMenu cm = new ContextMenu();
            MenuItem mi = new MenuItem();
            mi.Header = Application.Current.Resources["Edit"].ToString();
            mi.Click += delegate (object sender1, RoutedEventArgs e1)
            {
                this.EditCheckListItemTitle(checkListItemData, sender);
            };
            cm.Items.Add(mi);
            mi = new MenuItem();
            mi.Header = Application.Current.Resources["Delete"].ToString();
            mi.Click += delegate (object sender1, RoutedEventArgs e1)
            {
                this.DeleteCheckListItem(checkListItemData);
            };
            cm.Items.Add(mi);
            return cm;
        }

        /// <summary>
        /// Finds the row grid that holds the StackPanel and ends an edit open on another row.
        /// Children are scanned from last to first: Borders met before the first Grid give the
        /// TextBox, and that Grid becomes NowGrid and gives its last TextBlock. Only when both are
        /// found is the label copied into the box and editing turned on. Any exception is ignored.
        /// </summary>
        private void EditCheckListItemTitle(CheckListItemData checkListItemData, object sender)
        {
            try
            {
                TextBlock textBlock = null;
                TextBox textBox = null;
                Grid grid = (sender as StackPanel).Parent as Grid;
                if (NowGrid != null)
                {
                    if (grid != this.NowGrid.Parent as Grid)
                    {
                        CheckListItemData itemData = (this.NowGrid.DataContext) as CheckListItemData;
                        if (itemData.IsEditingTitle)
                        {
                            itemData.IsEditingTitle = false;
                        }
                    }
                }
                for (int i = grid.Children.Count - 1; i >= 0; i--)
                {
                    if (grid.Children[i] is Grid)
                    {
                        Grid tmpGrid = grid.Children[i] as Grid;
                        NowGrid = tmpGrid;
                        for (int j = tmpGrid.Children.Count - 1; j >= 0; j--)
                        {
                            if (tmpGrid.Children[j] is TextBlock)
                            {
                                textBlock = tmpGrid.Children[j] as TextBlock;
                                break;
                            }
                        }
                        break;
                    }
                    else if (grid.Children[i] is Border)
                    {
                        Border border = grid.Children[i] as Border;
                        if (border.Child is TextBox)
                        {
                            textBox = border.Child as TextBox;
                        }
                    }
                    if (textBlock != null && textBox != null)
                    {
                        break;
                    }
                }
                if (textBox != null && textBlock != null)
                {
                    textBox.Text = textBlock.Text;
                    checkListItemData.IsEditingTitle = true;
                    // Focus and caret placement are posted to the dispatcher, so they run after
                    // the edit state change has been handled.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        textBox.Focus();
                        textBox.Select(textBox.Text.Length, 0);
                    }, 0);
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Removes the item and keeps CheckItemCount in step with the list.
        /// </summary>
        private void DeleteCheckListItem(CheckListItemData checkListItemData)
        {
            viewModel.CheckItemList.Remove(checkListItemData);
            viewModel.CheckItemCount = viewModel.CheckItemList.Count;
        }

        /// <summary>
        /// Opens an empty new-item input and focuses it after the state change, with the caret at
        /// the end. Any row title edit in progress ends. It is called with a null event from the
        /// add paths so that items can be entered one after another.
        /// </summary>
        private void AddCheckListItem_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            textEditCheckListItemTitle.Text = "";
            this.viewModel.IsAddNewItem = true;
            DispatcherUtil.BeginInvoke(() =>
            {
                textEditCheckListItemTitle.Focus();
                textEditCheckListItemTitle.Select(textEditCheckListItemTitle.Text.Length, 0);
            }, 0);
            if (this.NowGrid != null)
            {
                if ((this.NowGrid.DataContext as CheckListItemData).IsEditingTitle)
                {
                    (this.NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                    this.NowGrid = null;
                }
            }
        }

        /// <summary>
        /// Enter adds the typed text as an item and reopens an empty input for the next one. Escape
        /// only hides the input.
        /// </summary>
        private void textEditCheckListItem_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                CheckListItemData checkListItemData = new CheckListItemData(textEditCheckListItemTitle.Text, TimeUtil.GetCurrentMilliseconds().ToString());
                viewModel.CheckItemList.Add(checkListItemData);
                viewModel.CheckItemCount = viewModel.CheckItemList.Count;
                viewModel.IsAddNewItem = false;
                AddCheckListItem_MouseLeftButtonDown(sender, null);
            }
            else if (e.Key == Key.Escape)
            {
                viewModel.IsAddNewItem = false;
            }
        }

        /// <summary>
        /// Blocks on ShowDialog until a server callback closes the dialog.
        /// </summary>
        private void ShowProgressDialog()
        {
            progressDialog = new ProgressDialog();
            progressDialog.Owner = this;
            progressDialog.ShowDialog();
        }

        /// <summary>
        /// A click on a row ends the previous row's edit, makes this row NowGrid, and enters
        /// editing. The text box is the child of the first Border found when scanning the row's
        /// parent from the end. The label is taken from NowGrid.Children[0], so the row's layout
        /// must keep the TextBlock first. Exceptions are logged at debug level.
        /// </summary>
        private void Grid_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (this.NowGrid != null)
                {
                    if ((this.NowGrid.DataContext as CheckListItemData).IsEditingTitle)
                    {
                        (this.NowGrid.DataContext as CheckListItemData).IsEditingTitle = false;
                    }
                }
                this.NowGrid = sender as Grid;
                CheckListItemData checkListItemData = this.NowGrid.DataContext as CheckListItemData;
                if (checkListItemData == null)
                {
                    return;
                }
                this.viewModel.IsAddNewItem = false;
                Grid grid = this.NowGrid.Parent as Grid;
                for (int i = grid.Children.Count - 1; i >= 0; i--)
                {
                    if (grid.Children[i] is Border)
                    {
                        checkListItemData.IsEditingTitle = true;
                        Border border = grid.Children[i] as Border;
                        TextBox textBox = border.Child as TextBox;
                        textBox.Text = (this.NowGrid.Children[0] as TextBlock).Text;
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            textBox.Focus();
                            textBox.Select(textBox.Text.Length, 0);
                        }, 0);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), ex.StackTrace);
            }
        }

        /// <summary>
        /// Enter commits the title edit through EditCheckListItem_Click.
        /// </summary>
        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                EditCheckListItem_Click(null, null);
            }
            
        }

        /// <summary>
        /// Dragging with the left button moves the window. DragMove throws when the button is no
        /// longer pressed, and that exception is swallowed.
        /// </summary>
        private void Grid_MouseDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (e.ChangedButton == MouseButton.Left)
                    this.DragMove();
            }
            catch (Exception)
            {
            }

        }
        private void AddDelegate_Click(object sender, RoutedEventArgs e)
        {
            // The add button reuses the delegate editor.
            EditDelegate_MouseLeftButtonDown(null, null);
        }

        /// <summary>
        /// Closes the previous popup, then walks up the visual tree from the clicked element to the
        /// nearest Grid. It opens the popup named EditPopup found in that grid's name scope.
        /// </summary>
        private void DelegateInfo_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.EditPopup != null)
            {
                this.EditPopup.IsOpen = false;
            }
            DependencyObject current;
            DependencyObject parentGrid = null;
            current = (DependencyObject)e.OriginalSource;
            while (current != null && parentGrid == null)
            {
                current = VisualTreeHelper.GetParent(current);
                if (current is Grid)
                {
                    parentGrid = current;
                }
            }
            if (parentGrid == null)
            {
                return;
            }
            this.EditPopup = (parentGrid as Grid).FindName("EditPopup") as Popup;
            this.EditPopup.IsOpen = true;
        }

        /// <summary>
        /// Closes and forgets the open delegate popup.
        /// </summary>
        private void CloseDelegateInfoPopUp_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (this.EditPopup != null)
            {
                this.EditPopup.IsOpen = false;
                this.EditPopup = null;
            }
        }

        /// <summary>
        /// Commits the open title edit. Scanning the row's parent in order, inner Grids give their
        /// last TextBlock, and the first Border gives the TextBox and ends the scan. The box's text
        /// is written onto that TextBlock, editing ends and NowGrid is cleared. Exceptions are
        /// ignored.
        /// </summary>
        private void EditCheckListItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (this.NowGrid != null)
                {
                    TextBox textBox = null;
                    TextBlock textBlock = null;
                    Grid grid = this.NowGrid.Parent as Grid;
                    for (int i = 0; i < (this.NowGrid.Parent as Grid).Children.Count; i++)
                    {
                        if (grid.Children[i] is Grid)
                        {
                            Grid innerGrid = grid.Children[i] as Grid;
                            for (int j = 0; j < innerGrid.Children.Count; j++)
                            {
                                if (innerGrid.Children[j] is TextBlock)
                                {
                                    textBlock = innerGrid.Children[j] as TextBlock;
                                }
                            }
                        }
                        else if (grid.Children[i] is Border)
                        {
                            textBox = (grid.Children[i] as Border).Child as TextBox;
                            break;
                        }
                    }
                    textBlock.Text = textBox.Text;
                    CheckListItemData checkListItemData = this.NowGrid.DataContext as CheckListItemData;
                    checkListItemData.IsEditingTitle = false;
                    this.NowGrid = null;
                }
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// Passes [ViewCoverObject, CoverPath or ""] and the image attachments to
        /// KanbanCardPattern, which writes its result back into the list. The result is read in
        /// order: "1" in slot 0 clears the cover, slot 2 picks an image by index, slot 1 adds a new
        /// file as cover, and a remaining slot 0 value becomes the cover object without a file.
        /// </summary>
        private void EditCardPattern_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                List<string> cardPatternList = new List<string>();
                List<EditPostFile> FileList = new List<EditPostFile>();
                cardPatternList.Add(viewModel.ViewCoverObject);
                cardPatternList.Add(viewModel.CoverPath != null? viewModel.CoverPath:"");
                for (int i = 0; i < viewModel.FileList.Count; i++)
                {
                    if (viewModel.FileList[i].IsImage)
                    {
                        FileList.Add(viewModel.FileList[i]);
                    }
                }

                KanbanFileData kanbanFileData = (sender as ContentControl).DataContext as KanbanFileData;
                KanbanCardPattern dialog = new KanbanCardPattern(cardPatternList, null, FileList)
                {
                    WindowStartupLocation = WindowStartupLocation.CenterOwner,
                    Owner = DialogUtil.FindOwnerWindow(this)
                };
                dialog.ShowDialog();
                if (cardPatternList[0] == "1")
                {
                    SetCover(null);
                }
                else if (cardPatternList.Count > 2 && cardPatternList[2] != "")
                {
                    SetCover(FileList[int.Parse(cardPatternList[2])]);// select file
                }
                else if (cardPatternList[1] != "") // Click Addfile
                {
                    ObservableCollection<EditPostFile> fileList = new ObservableCollection<EditPostFile>(FileList);
                    fileList.Add(new EditPostFile(cardPatternList[1], true));
                    viewModel.FileList = fileList;
                    SetCover(viewModel.FileList[viewModel.FileList.Count - 1]);
                }
                else if (cardPatternList[0] != "")
                {
                    SetCover(null, cardPatternList[0]);
                }
            }
            catch (Exception ex)
            {
                LogUtil.GetInstance().Debug(typeof(EditPostFile), "设置封面错误" + ex.Message);
                this.ShowServiceErrorDialog("");
            }
        }
        /// <summary>
        /// With no file, it clears any file cover and sets ViewCoverObject to CoverColor;
        /// RemoveCover_Click passes "" to remove the cover. With the current cover file, the cover
        /// is turned off. With any other file, the previous cover flag is cleared and this file's
        /// path becomes both ViewCoverObject and CoverPath.
        /// </summary>
        private void SetCover(EditPostFile fileData,string CoverColor= "")
        {
            if (fileData == null)
            {
                SetOriCoverOff();
                this.viewModel.ViewCoverObject = CoverColor ;
                this.viewModel.CoverPath = "";
            }
            else
            {
                if (fileData.IsCover)
                {
                    this.viewModel.ViewCoverObject = "";
                    this.viewModel.CoverPath = "";
                    fileData.IsCover = false;
                }
                else
                {
                    SetOriCoverOff();
                    this.viewModel.ViewCoverObject = fileData.FilePath;
                    this.viewModel.CoverPath = fileData.FilePath;
                    fileData.IsCover = true;
                }
            }
        }

        /// <summary>
        /// Runs only while some cover is set. It clears the first file flagged as cover within
        /// FileCount.
        /// </summary>
        private void SetOriCoverOff()
        {
            if (this.viewModel.ViewCoverObject != "") // Originally  cover
            {
                for (int i = 0; i < this.viewModel.FileCount; i++)
                {
                    if (this.viewModel.FileList[i].IsCover)
                    {
                        this.viewModel.FileList[i].IsCover = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Opens the cover only when ViewCoverObject is longer than two characters and CoverPath
        /// points to an existing file.
        /// </summary>
        private void Cover_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if(viewModel.ViewCoverObject.Length > 2)
            {
                if (viewModel.CoverPath != "" && File.Exists(viewModel.CoverPath))
                {
                    OpenFileUtil.OpenFile(viewModel.CoverPath);
                }
            }
        }

        private void AddFile_Click(object sender, RoutedEventArgs e)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                this.DoAddFile();
            });
        }

        /// <summary>
        /// Removes the cover by setting an empty cover object.
        /// </summary>
        private void RemoveCover_Click(object sender, RoutedEventArgs e)
        {
            SetCover(null, "");
        }

        /// <summary>
        /// Removal is posted to the dispatcher and uses the button's DataContext as the delegate to
        /// remove.
        /// </summary>
        private void BtnRemoveDelegate_Click(object sender, RoutedEventArgs e)
        {
            DispatcherUtil.BeginInvoke(() =>
            {
                viewModel.DelegateList.Remove((sender as Button).DataContext as KanbanDelegateData);
            });
        }

        /// <summary>
        /// Any mouse press on the window closes an open delegate popup.
        /// </summary>
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (this.EditPopup != null && this.EditPopup.IsOpen)
            {
                this.EditPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// Clears the due time and its text. The click is marked handled so it does not also reach
        /// the element that opens the date dialog.
        /// </summary>
        private void ClearExpireDate_Click(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            this.ExpireTime = 0;
            this.viewModel.ExpireTxt = "";
        }

        /// <summary>
        /// Right-click menu for an attachment. Images get a toggle that sets or cancels the cover,
        /// with a header that matches the current flag. Every file gets Delete.
        /// </summary>
        private void Files_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            FrameworkElement fe = e.Source as FrameworkElement;
            EditPostFile FileData = (sender as Grid).DataContext as EditPostFile;
            if (FileData == null)
            {
                return;
            }
            ContextMenu cm = new ContextMenu();

            if (FileData.IsImage)
            {
                MenuItem miCover = new MenuItem();
                miCover.Click += (object s, RoutedEventArgs re) => SetCover(FileData);
                if (FileData.IsCover)
                {
                    miCover.Header = Application.Current.Resources["CancelCover"].ToString();
                }
                else
                {
                    miCover.Header = Application.Current.Resources["SetCover"].ToString();
                }
                cm.Items.Add(miCover);
            }
            MenuItem miDelete = new MenuItem();
            miDelete.Click += (object s, RoutedEventArgs re) => { viewModel.FileList.Remove(FileData);SetCover(FileData); };
            miDelete.Header = Application.Current.Resources["Delete"].ToString();
            cm.Items.Add(miDelete);

            e.Handled = true;
            fe.ContextMenu = cm;
            fe.ContextMenu.IsOpen = true;
        }

        /// <summary>
        /// The limit is checked against all dropped paths, directories included, before they are
        /// filtered. So 9 attached files plus two dropped items, one of them a folder, are
        /// rejected. Directories are then skipped, and the new list is assigned on the dispatcher.
        /// </summary>
        private void Window_Drop(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                string[] files = (string[])e.Data.GetData(DataFormats.FileDrop);
                if(files.Length+viewModel.FileList.Count>MAX_KANBAN_FILE_COUNT)
                {
                    this.ShowMaxSizeDialog();
                    return;
                }
                if (files.Length == 0)
                {
                    return;
                }
                ObservableCollection<EditPostFile> fileList = new ObservableCollection<EditPostFile>(viewModel.FileList);
                foreach (string filePath in files)
                {
                    FileAttributes attr = File.GetAttributes(filePath);
                    if (attr.HasFlag(FileAttributes.Directory))
                    {
                        continue;
                    }
                    fileList.Add(new EditPostFile(filePath,true));
                }
                if (fileList.Count == 0)
                {
                    return;
                }
                DispatcherUtil.BeginInvoke(() =>
                {
                    viewModel.FileList = fileList;
                }, 0);
            }
        }

        /// <summary>
        /// Blocks input and plays the alert only once the text already exceeds TitleLimit. With a
        /// limit of 50, a title of 50 characters still accepts one more input, and the next one is
        /// blocked.
        /// </summary>
        private void txtTitle_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ((sender as TextBox).Text.Length > viewModel.TitleLimit)
            {
                e.Handled = true;
                viewModel.AlertMsg = Application.Current.Resources["MaxLimit50"].ToString();
                Storyboard story = (Storyboard)FindResource("openAlert");
                story.Begin();
            }
        }

        /// <summary>
        /// Same check as the title, against ContentLimit.
        /// </summary>
        private void ContentTxt_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ((sender as TextBox).Text.Length > viewModel.ContentLimit)
            {
                e.Handled = true;
                viewModel.AlertMsg = Application.Current.Resources["MaxLimit50"].ToString();
                Storyboard story = (Storyboard)FindResource("openAlert");
                story.Begin();
            }
        }

        /// <summary>
        /// Handles Ctrl+V in the new-item box when the clipboard text has a line break or a tab.
        /// The text is split on CRLF, LF and tab, and empty pieces are dropped. For example,
        /// "a\r\nb\tc" gives three items.
        /// </summary>
        private void textEditCheckListItemTitle_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.V)
                {
                    if (Clipboard.ContainsText())
                    {
                        string text = Clipboard.GetText();
                        if (!(!text.Contains(Environment.NewLine)
                                && !text.Contains("\r")
                                && !text.Contains("\n")
                            ) || text.Contains("\t"))
                        {
                            List<string> textList = new List<string>(text.Split(new string[] { "\r\n", "\n", "\t" }, StringSplitOptions.RemoveEmptyEntries));
                            if (textList.Count > 1)
                            {
                                if (textList.Count > MAX_KANBAN_FILE_COUNT)
                                {
                                    textList.RemoveRange(MAX_KANBAN_FILE_COUNT, textList.Count - MAX_KANBAN_FILE_COUNT);
                                }
                                foreach (var item in textList)
                                {
                                    string tmp = item;
                                    if (item.Length > viewModel.TodoLimit)
                                    {
                                        tmp = item.Substring(0, viewModel.TodoLimit);
                                    }
                                    CheckListItemData checkListItemData = new CheckListItemData(tmp, TimeUtil.GetCurrentMilliseconds().ToString());
                                    viewModel.CheckItemList.Add(checkListItemData);
                                }
                                viewModel.CheckItemCount = viewModel.CheckItemList.Count;
                                viewModel.IsAddNewItem = false;
                                AddCheckListItem_MouseLeftButtonDown(sender, null);
                                e.Handled = true;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only shows the alert; the paste itself still goes ahead. Non-text data gives a null
        /// string, and the resulting exception is swallowed silently.
        /// </summary>
        private void OnTitlePaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                string clip = e.DataObject.GetData(typeof(string)) as string;
                if (clip.Length + (sender as TextBox).Text.Length > viewModel.TitleLimit)
                {
                    viewModel.AlertMsg = Application.Current.Resources["MaxLimit50"].ToString();
                    Storyboard story = (Storyboard)FindResource("openAlert");
                    story.Begin();
                }
            }
            catch { }
        }

        /// <summary>
        /// Same as OnTitlePaste, against ContentLimit.
        /// </summary>
        private void OnContentPaste(object sender, DataObjectPastingEventArgs e)
        {
            try
            {
                string clip = e.DataObject.GetData(typeof(string)) as string;
                if (clip.Length + (sender as TextBox).Text.Length > viewModel.ContentLimit)
                {
                    viewModel.AlertMsg = Application.Current.Resources["MaxLimit50"].ToString();
                    Storyboard story = (Storyboard)FindResource("openAlert");
                    story.Begin();
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike the title and content handlers, this one leaves e.Handled unset, so the input
        /// still goes through after the alert.
        /// </summary>
        private void txtTodo_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if ((sender as TextBox).Text.Length > viewModel.TodoLimit)
            {
                viewModel.AlertMsg = Application.Current.Resources["MaxLimit50"].ToString();
                Storyboard story = (Storyboard)FindResource("openAlert");
                story.Begin();
            }
        }
    }
}
