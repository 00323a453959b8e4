/*
 * Opens a contact card for an account name clicked in a chat, and provides flow-document text
 * helpers for this chat view. CheckContact first looks for a local contact. If none exists, it
 * fetches the profile from the server, and HandleProfile copies the returned fields into the
 * in-memory contact and the database before posting the card. When no card can be shown, the
 * original link is opened in the shell. CheckScrollToLast uses the ScrollToLast flag and its set
 * time to scroll to the last message once that message's list item appears. GetText and
 * GetFormattedText share one TextPointer walk, so the text and the per-run formatting line up.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using CefSharp;
using ICSharpCode.SharpZipLib.Core;
using CommunityToolkit.Mvvm.Messaging;
using System.Windows.Media.Effects;
using System.Diagnostics.Tracing;
using log4net.Appender;
using LorraRex.ViewModel;
using LorraRex.DB;
using System.Windows.Markup;
using LorraRex.View;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.Util.NewMvvmAction;
using static System.Net.Mime.MediaTypeNames;

namespace LorraRex.Views
{
    /// <summary>
    /// MainChat.xaml 的互動邏輯
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>
    {
		/// <summary>
		/// Shows the card right away when the account is cached locally. Otherwise it asks the
		/// server for the profile, and the card is shown later from HandleProfile. A server result
		/// other than 1, a false from HandleProfile, or the error callback all fall back to opening
		/// oriUrl in its default handler.
		/// </summary>
		private void CheckContact(string accountName, string oriUrl)
		{
            Contact contact = Data.DataManager.GetInstance().GetContact(accountName);
            if (contact == null)
            {
                // Names rejected here end the method silently: no request is made, no card is
                // shown and oriUrl is not opened.
                if (CommonUtil.IsInvalidGetProfileName(accountName))
                {
                    return;
                }
                // The profile API takes a list of names, so the single name is wrapped in one.
                List<string> AccountNameList = new List<string>();
                AccountNameList.Add(accountName);
                
                // The arguments are the success callback, the error callback, the current account
                // id, the stored token and the name list.
                Api.Account.AccountManager.GetInstance().GetProfileByUserName(
                    (data) => {
                        JsonObject responseObj = data as JsonObject;
                        int result = int.Parse(responseObj["result"].ToString());
                        if (result == 1)
                        {
                            JsonArray profileDetails = CommonUtil.GetJArrayFromJson(responseObj, "userInfoList");
                            // HandleProfile returns false for the user's own account, an empty
                            // account name or any exception. The link is opened instead.
                            if (!HandleProfile(profileDetails))
                            {
                                try
                                {
                                    if (CommonUtil.IsValidUrl(oriUrl))
                                    {
                                        // UseShellExecute = true lets the operating system pick
                                        // the program for the URL. Without it, .NET Core would try
                                        // to run the URL as an executable.
                                        Process.Start(new ProcessStartInfo(oriUrl)
                                        {
                                            UseShellExecute = true
                                        });
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // A failure to launch is only written to the debug log. The
                                    // user sees nothing.
                                    Util.LogUtil.GetInstance().Debug(typeof(MainChat), "Start Url failed: " + ex.Message);
                                }
                            }
                        }
                        else
                        {
                            try
                            {
                                if (CommonUtil.IsValidUrl(oriUrl))
                                {
                                    Process.Start(new ProcessStartInfo(oriUrl)
                                    {
                                        UseShellExecute = true
                                    });
                                }
                            }
                            catch (Exception ex)
                            {
                                Util.LogUtil.GetInstance().Debug(typeof(MainChat), "Start Url failed: " + ex.Message);
                            }
                        }
                    },
                    (error) => {
                        try
                        {
                            if (CommonUtil.IsValidUrl(oriUrl))
                            {
                                Process.Start(new ProcessStartInfo(oriUrl)
                                {
                                    UseShellExecute = true
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Util.LogUtil.GetInstance().Debug(typeof(MainChat), "Start Url failed: " + ex.Message);
                        }
                    }, Data.DataManager.GetInstance().GetAccountId(), Data.DataManager.GetInstance().GetSetting(SettingKeys.Token), AccountNameList);
            }
            else
            {
                // PointToScreen converts the mouse position to screen coordinates so the card can
                // be placed near the pointer. The "chating" tag is passed through unchanged.
                WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.ShowContactCard, Param = contact, Param2 = this.PointToScreen(Mouse.GetPosition(this)), Param3 = "chating" });
            }
            
		}

        /// <summary>
        /// Syncs the first profile in the array into the local contact and the database, then
        /// queues the contact card and returns true. Any exception is swallowed and yields false,
        /// so the caller opens the link instead. Fields written before the exception stay written.
        /// </summary>
        private bool HandleProfile(JsonArray jsonArray)
        {
            try
            {
                // An empty array makes this indexer throw, which ends in the catch and a false
                // result.
                JsonObject profileObj = jsonArray[0] as JsonObject;
                string account = profileObj["accountName"].ToString();
                if (account == null || account == string.Empty)
                {
                    return false;
                }
                // The user's own profile never gets a contact card from here.
                if (account == Data.DataManager.GetInstance().GetAccount())
                {
                    return false;
                }
                Contact fContact = Data.DataManager.GetInstance().GetContact(account);
                if (fContact == null)
                {
                    // Creates a local contact from the profile's accountName and userId when none
                    // exists, so the updates below have a record to change.
                    fContact = DBManager.GetInstance().AddContact(account, CommonUtil.GetStringFromJson(profileObj, "accountName"), (long)profileObj["userId"], "");
                }
                // encodeHashId is compared as a number with DefaultKeyCreateDate, and only a newer
                // value is stored. Example: stored 100 and received 250 stores 250 and resets
                // EncodeHashID to 0. Received 50 changes nothing, and "0" skips the block.
                if (profileObj["encodeHashId"] != null && profileObj["encodeHashId"].ToString() != "0")
                {
                    long encodeHashId = long.Parse(profileObj["encodeHashId"].ToString());
                    if (encodeHashId > fContact.DefaultKeyCreateDate)
                    {
                        fContact.DefaultKeyCreateDate = encodeHashId;
                        fContact.EncodeHashID = 0;
                        DBManager.GetInstance().UpdatePKeyCreateDate(fContact.ID, encodeHashId);
                        DBManager.GetInstance().UpdateContactEncodeHashID(fContact.ID, 0);
                    }
                }
                //更新 display name
                string profileName = CommonUtil.GetStringFromJson(profileObj, "accountName", "");
                // The display name is taken from accountName. It is written only when non-empty
                // and different, and both the object and the database are updated so they stay in
                // step.
                if (profileObj["accountName"] != null && profileName.Length > 0 && profileName != fContact.DisplayName)
                {
                    DBManager.GetInstance().UpdateDisplayName(fContact, profileName);
                    fContact.DisplayName = profileName;
                }
                //更新照片
                if (profileObj["photoKey"] != null && !Mqtt.Handler.ProfileHandler.IsSamePhotoKey(profileObj["photoKey"].ToString(), fContact.PhotoKey))
                {
                    // A changed photo key drops the cached thumbnail and queues a new download, so
                    // the avatar refreshes rather than showing the old image.
                    string photoKey = profileObj["photoKey"].ToString();
                    DBManager.GetInstance().UpdatePhotoKey(fContact, photoKey);
                    fContact.PhotoKey = photoKey;
                    HeadPortraitUtil.GetInstance().DeleteThumb(fContact.AccountName);
                    HeadPortraitUtil.GetInstance().AddDownloadTask(fContact.AccountName, photoKey);
                }
                // HaveKey is only ever switched on here. Unlike the date check above, an
                // encodeHashId of "0" still counts as having a key.
                if (!fContact.HaveKey && profileObj["encodeHashId"] != null && profileObj["encodeHashId"].ToString() != "")
                {
                    fContact.HaveKey = true;
                    DBManager.GetInstance().UpdateHaveKey(fContact);
                }
                //更新StatusMsg
                if (profileObj["statusMsg"] != null && CommonUtil.GetStringFromJson(profileObj, "statusMsg", "") != fContact.StatusMessage)
                {
                    // "" is the default passed to GetStringFromJson, so an empty status message is
                    // stored as "".
                    fContact.StatusMessage = CommonUtil.GetStringFromJson(profileObj, "statusMsg", "");
                    DBManager.GetInstance().UpdateStatusMessage(fContact, fContact.StatusMessage);
                }
                //update user id
                if (fContact.UserId <= 0 && profileObj["userId"] != null)
                {
                    // The user id is only filled in while unset (zero or negative). A positive
                    // local id is never overwritten.
                    long userId = (long)profileObj["userId"];
                    fContact.UserId = userId;
                    DBManager.GetInstance().UpdateUserId(fContact.AccountName, userId);
                }
                //update edit display name
                if (profileObj["editDisplayName"] != null && CommonUtil.GetStringFromJson(profileObj, "editDisplayName", "") != fContact.EditDisplayName)
                {
                    fContact.EditDisplayName = CommonUtil.GetStringFromJson(profileObj, "editDisplayName", "");
                    DBManager.GetInstance().UpdateEditDisplayName(fContact, fContact.EditDisplayName);
                }
                //update remark
                if (profileObj["userId"] != null && CommonUtil.GetStringFromJson(profileObj, "remark", "") != fContact.Remark)
                {
                    // The remark is checked whenever userId is present. A missing remark compares
                    // as "" and so replaces a non-empty local remark with "".
                    fContact.Remark = CommonUtil.GetStringFromJson(profileObj, "remark", "");
                    DBManager.GetInstance().UpdateRemark(fContact, fContact.Remark);
                }
                // textBubbleColor is cast without a null check. A profile without it therefore
                // goes to the catch and returns false.
                if (fContact.TextBubbleColor != (int)profileObj["textBubbleColor"])
                {
                    fContact.TextBubbleColor = (int)profileObj["textBubbleColor"];
                    DBManager.GetInstance().UpdateTextBubbleColor(fContact, (int)profileObj["textBubbleColor"]);
                }
                // The local bool and the server's integer are compared as 1/0. Example: a local
                // true and a server 0 sets IsDelete to false and writes 0.
                if (profileObj["isDelete"] != null && (fContact.IsDelete ? 1 : 0) != (int)profileObj["isDelete"])
                {
                    fContact.IsDelete = ((int)profileObj["isDelete"] == 1);
                    DBManager.GetInstance().UpdateContactIsDelete(fContact, (int)profileObj["isDelete"]);
                }
                //update profile dialog
                Util.DispatcherUtil.BeginInvoke(new Action(() =>
                {
                    // This is posted through DispatcherUtil.BeginInvoke rather than run inline.
                    // PointToScreen and Mouse.GetPosition are WPF calls tied to the element's
                    // dispatcher thread.
                    WeakReferenceMessenger.Default.Send(new MainMenuAction() { Type = MainMenuActionType.ShowContactCard, Param = fContact, Param2 = this.PointToScreen(Mouse.GetPosition(this)), Param3 = "chating" });
                }));
                return true;
            }
            catch (Exception ex)
            {
            }
            // Reached only after the catch.
            return false;
        }


        /// <summary>
        /// Lazily yields the Run or Paragraph that scopes each position where an element starts.
        /// The Parent of such a position is the element that contains the one about to begin. Both
        /// GetText and GetFormattedText walk the document through this method, so they see elements
        /// in the same order.
        /// </summary>
        private IEnumerable<TextElement> GetRunsAndParagraphs(FlowDocument fDoc)
        {
            // Go through all pointer positions in the document from
            // start to end and return all start positions preceding
            // a Run or a Paragraph.
            for (var vPosition = fDoc.ContentStart;
                vPosition != null && vPosition.CompareTo(fDoc.ContentEnd) <= 0;
                vPosition = vPosition.GetNextContextPosition(LogicalDirection.Forward))
            {
                // GetNextContextPosition steps over one symbol, text run or element edge at a time
                // and returns null past the end, which the loop condition checks.
                if (vPosition.GetPointerContext(LogicalDirection.Forward) ==
                    TextPointerContext.ElementStart)
                {
                    var vRun = vPosition.Parent as Run;
                    if (vRun != null)
                    {
                        yield return vRun;
                    }
                    else
                    {
                        var vParagraph = vPosition.Parent as Paragraph;
                        if (vParagraph != null)
                        {
                            yield return vParagraph;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Acts only while ScrollToLast is set. If more than SCROLL_TO_LAST_TIMEOUT_MS has passed
        /// since ScrollToLastSetTime, the flag is just cleared. Otherwise it climbs from the
        /// element to its list item and scrolls if that item is viewModel.LastMsgID.
        /// </summary>
        private void CheckScrollToLast(Object fObject)
        {
            if (ScrollToLast)
            {
                if (Util.TimeUtil.GetCurrentMilliseconds() - ScrollToLastSetTime > SCROLL_TO_LAST_TIMEOUT_MS)
                {
                    //too late, clear flag
                    ScrollToLast = false;
                }
                else
                {
                    DependencyObject sender = (DependencyObject)fObject;
                    FrameworkElement fSender;
                    // Run, Hyperlink, FlowDocument and Paragraph are content elements, not
                    // Visuals, and VisualTreeHelper.GetParent throws on them. The logical tree is
                    // used for these until the hosting RichTextBox is reached.
                    if ((sender is Run) || (sender is Hyperlink) || (sender is FlowDocument) || (sender is Paragraph))
                    {
                        while (sender != null && !(sender is RichTextBox))
                        {
                            if ((sender is Run) || (sender is Hyperlink) || (sender is FlowDocument) || (sender is Paragraph))
                            {
                                sender = LogicalTreeHelper.GetParent(sender);
                            }
                            else
                            {
                                sender = VisualTreeHelper.GetParent(sender);
                            }
                        }
                        fSender = sender as FrameworkElement;
                    } else
                    {
                        fSender = fObject as FrameworkElement;
                    }
                    // From the RichTextBox, or from the original element, it climbs further to the
                    // ListViewItem container. The same logical/visual split applies.
                    while (sender != null && !(sender is ListViewItem))
                    {
                        if ((sender is Run) || (sender is Hyperlink) || (sender is FlowDocument) || (sender is Paragraph))
                        {
                            sender = LogicalTreeHelper.GetParent(sender);
                        }
                        else
                        {
                            sender = VisualTreeHelper.GetParent(sender);
                        }
                    }
                    // Outside any list item nothing happens and the flag stays set, so a later
                    // call can still match.
                    if (sender == null) return;

                    long ID = 0;

                    // Maps the container back to its data item. The three message types each carry
                    // an ID, and any other item type returns with the flag still set.
                    if (this.listMessage.ItemContainerGenerator.ItemFromContainer(sender) is DB.Data.Message)
                    {
                        ID = (listMessage.ItemContainerGenerator.ItemFromContainer(sender) as DB.Data.Message).ID;
                    }
                    else if (this.listMessage.ItemContainerGenerator.ItemFromContainer(sender) is DB.Data.GroupMessage)
                    {
                        ID = (listMessage.ItemContainerGenerator.ItemFromContainer(sender) as DB.Data.GroupMessage).ID;
                    }
                    else if (this.listMessage.ItemContainerGenerator.ItemFromContainer(sender) is DB.Data.Announce)
                    {
                        ID = (listMessage.ItemContainerGenerator.ItemFromContainer(sender) as DB.Data.Announce).ID;
                    } else
                    {
                        return;
                    }
                    // IDs are compared as strings. Example: ID 42 matches a LastMsgID of "42".
                    if (ID.ToString() == viewModel.LastMsgID)
                    {
                        viewModel.ScrollToItem();
                    }
                    // The flag is cleared after the first item that resolves to an ID, whether or
                    // not it was the last message.
                    ScrollToLast = false;
                }
            }
        }
        /// <summary>
        /// Joins the text of the Runs from the walk with no separators. Paragraphs add nothing, so
        /// runs "ab" and "cd" in two paragraphs give "abcd".
        /// </summary>
        string GetText(FlowDocument fDoc)
        {
            StringBuilder vStringBuilder = new StringBuilder();
            foreach (var vTextElement in GetRunsAndParagraphs(fDoc))
            {
                var vRun = vTextElement as Run;
                if (vRun != null)
                {
                    vStringBuilder.Append(vRun.Text);
                }
            }
            return vStringBuilder.ToString();
        }
        /// <summary>
        /// Builds the FormattedText from the document's own font, direction, size and brush as
        /// defaults. It then overrides each Run's character range with that Run's formatting, and
        /// the result can be measured.
        /// </summary>
        public FormattedText GetFormattedText(FlowDocument fDoc)
        {
            if (fDoc == null)
            {
                throw new ArgumentNullException("fDoc");
            }
            FormattedText vFormattedText = new FormattedText(
                GetText(fDoc),
                System.Globalization.CultureInfo.CurrentCulture,
                fDoc.FlowDirection,
                new Typeface(
                    fDoc.FontFamily,
                    fDoc.FontStyle,
                    fDoc.FontWeight,
                    fDoc.FontStretch),
                fDoc.FontSize,
                fDoc.Foreground);
            // Offsets build up in the same walk order GetText used, so each Run's range matches
            // its text. Example: runs "Hi" then "there" get ranges (0, 2) and (2, 5).
            int vCurrentPos = 0;
            foreach (var vTextElement in GetRunsAndParagraphs(fDoc))
            {
                var vRun = vTextElement as Run;
                if (vRun != null)
                {
                    int vCount = vRun.Text.Length;
                    vFormattedText.SetFontFamily(vRun.FontFamily, vCurrentPos, vCount);
                    vFormattedText.SetFontStyle(vRun.FontStyle, vCurrentPos, vCount);
                    vFormattedText.SetFontWeight(vRun.FontWeight, vCurrentPos, vCount);
                    vFormattedText.SetFontSize(vRun.FontSize, vCurrentPos, vCount);
                    vFormattedText.SetForegroundBrush(vRun.Foreground, vCurrentPos, vCount);
                    vFormattedText.SetFontStretch(vRun.FontStretch, vCurrentPos, vCount);
                    vFormattedText.SetTextDecorations(vRun.TextDecorations, vCurrentPos, vCount);
                    vCurrentPos += vCount;
                }
            }
            return vFormattedText;
        }
    }
}
