/*
 * Backs the chat window's header, message box, sticker hints and post list, in the partial view
 * model that binds to them. Burn-after-read timing is stored as milliseconds and shown as a 1–13
 * picker index, and two switch methods convert between the two. Sticker hints come from a keyword
 * search run on the thread pool under a CancellationTokenSource held in searchStickerCts; results
 * are applied on the UI dispatcher only if that token has not been cancelled. Deleting a post
 * calls the server and, on success, updates PostMessages, the room's post cache and any local
 * album files. Reading a post recomputes the room's unread flag from PostMessages.
 */
#nullable enable
using System;
using System.Text.Json.Nodes;
using CefSharp.Wpf;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using LorraRex.Api.Account;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Util;
using Clipboard = System.Windows.Clipboard;
using DataManager = LorraRex.Data.DataManager;
using DataObject = System.Windows.DataObject;
using MessageBox = System.Windows.MessageBox;
using Path = System.IO.Path;

namespace LorraRex.ViewModel;

public partial class MainChatViewModel : BindableBase, IDisposable, IRecipient<NewMvvmAction.MainMenuAction>,
    IRecipient<MainChatViewModel.MainChatAction>, IRecipient<EditGroupWindowViewModel.EditGroupWindowAction>
{
    /// <summary>
    /// Maps a picker index (1–13) to a burn duration in milliseconds; any other index gives 0. For
    /// example, 4 gives 60,000 and 10 gives 86,400,000. Only case 13 needs the long literal: 30
    /// days is 2,592,000,000 ms, which is above int.MaxValue (2,147,483,647). Case 12
    /// (1,296,000,000) still fits in int.
    /// </summary>
    private long GetSelectedTime(int selection)
    {
        return selection switch
        {
            1 => 5 * 1000,
            2 => 10 * 1000,
            3 => 30 * 1000,
            4 => 1 * 60 * 1000,
            5 => 5 * 60 * 1000,
            6 => 10 * 60 * 1000,
            7 => 30 * 60 * 1000,
            8 => 1 * 60 * 60 * 1000,
            9 => 6 * 60 * 60 * 1000,
            10 => 24 * 60 * 60 * 1000,
            11 => 7 * 24 * 60 * 60 * 1000,
            12 => 15 * 24 * 60 * 60 * 1000,
            13 => 1 * 30 * 24 * 60 * 60 * 1000L,
            _ => 0
        };
    }

    /// <summary>
    /// Inverse of GetSelectedTime: for each n from 1 to 13, GetBurnSelection(GetSelectedTime(n))
    /// returns n. A duration that is not one of these exact values maps to 0, the same result as
    /// index 0.
    /// </summary>
    private int GetBurnSelection(long burnTime)
    {
        return burnTime switch
        {
            5000L => 1,
            10000L => 2,
            30000L => 3,
            60000L => 4,
            300000L => 5,
            600000L => 6,
            1800000L => 7,
            3600000L => 8,
            21600000L => 9,
            86400000L => 10,
            604800000L => 11,
            1296000000L => 12,
            2592000000L => 13,
            _ => 0
        };
    }

    /// <summary>
    /// Derives a line height from the font size by a fixed ratio; for example, a 14 pt font gives
    /// about 20.0.
    /// </summary>
    public double GetTextHeight()
    {
        return TextFontSize * 1.4285;
    }

    /// <summary>
    /// Like the other bindable properties in this file, the setter returns early when the value is
    /// unchanged, so bindings are notified only on a real change.
    /// </summary>
    public string BurnTimeName
    {
        get => burnTimeName;
        set
        {
            if (burnTimeName == value) return;
            burnTimeName = value;
            OnPropertyChanged();
        }
    }

    public string BurnTimeColor
    {
        get => burnTimeColor;
        set
        {
            if (burnTimeColor == value) return;
            burnTimeColor = value;
            OnPropertyChanged();
        }
    }
    public string BurnAfterReadIcon
    {
        get => burnAfterReadIcon;
        set
        {
            if (burnAfterReadIcon == value) return;
            burnAfterReadIcon = value;
            OnPropertyChanged();
        }
    }

    public string ScheduleIcon
    {
        get => scheduleIcon;
        set
        {
            if (scheduleIcon == value) return;
            scheduleIcon = value;
            OnPropertyChanged();
        }
    }
    public string RoomThumbPath
    {
        get => thumbPath;
        set
        {
            if (thumbPath == value) return;
            thumbPath = value;
            OnPropertyChanged();
        }
    }

    public string RoomIsGroup
    {
        get => isGroup;
        set
        {
            if (isGroup == value) return;
            isGroup = value;
            OnPropertyChanged();
        }
    }

    public string RoomSeedText
    {
        get => seedText;
        set
        {
            if (seedText == value) return;
            seedText = value;
            OnPropertyChanged();
        }
    }

    public string RoomDisplayText
    {
        get => displayText;
        set
        {
            if (displayText == value) return;
            displayText = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Setting the name also overwrites RoomDisplayText, so the header text follows the name. A
    /// value written to RoomDisplayText directly lasts until the name changes to a different value;
    /// setting the same name again does not reset it.
    /// </summary>
    public string ChatRoomName
    {
        get => chatroomName;
        set
        {
            if (chatroomName == value) return;
            chatroomName = value;
            OnPropertyChanged();
            RoomDisplayText = chatroomName;
        }
    }

    public bool IsOfficial
    {
        get => isOfficial;
        set
        {
            if (isOfficial == value) return;
            isOfficial = value;
            OnPropertyChanged();
        }
    }

    public ConstantUtil.IDENTITY_ICON IsTalleraOfficial
    {
        get => isTalleraOfficial;
        set
        {
            if (isTalleraOfficial == value) return;
            isTalleraOfficial = value;
            OnPropertyChanged();
        }
    }

    public bool ShowTextBoxHint
    {
        get => showTextBoxHint;
        set
        {
            if (showTextBoxHint == value) return;
            showTextBoxHint = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Writes the current time as the note's read time to the database first, then to the matching
    /// in-memory post. It then rescans PostMessages to decide whether the room still has an unread
    /// post, and pushes that flag to DataManager for roomId and to HasUnreadPost.
    /// </summary>
    public void SetPostRead(long noteId, string roomId)
    {
        var dataUnread = false;
        var targetUnread = false;
        var time = TimeUtil.GetCurrentMilliseconds();
        DBManager.GetInstance().UpdatePostReadTime(noteId, time);
        foreach (var postData in PostMessages)
        {
            if (postData.NoteId == noteId)
            {
                postData.ReadTime = time;
                targetUnread = true;
            }
            // Because && binds tighter than ||, a post counts as unread only when its read time is
            // before its creation time and it was created less than 604,800,000 ms (7 days) ago. A
            // post created 8 days ago and never read does not keep the room unread.
            dataUnread = dataUnread || postData.ReadTime < postData.CreateTime &&
                TimeUtil.GetCurrentMilliseconds() - postData.CreateTime < 604800000L;
            // Stops once the target has been updated and an unread post has been seen, because the
            // result can no longer change. If noteId is not in the list, the loop scans every
            // post.
            if(targetUnread && dataUnread) break;
        }
        DataManager.GetInstance().SetPostUnread(roomId, dataUnread);
        HasUnreadPost = dataUnread;
    }

    /// <summary>
    /// Cancels any running sticker search, then disposes and clears the source so a later call does
    /// nothing. Any exception from cancel or dispose is swallowed, so this can be called
    /// repeatedly.
    /// </summary>
    public void CancelSearchSticker()
    {
        try
        {
            if (searchStickerCts != null)
            {
                searchStickerCts.Cancel();
                searchStickerCts.Dispose();
                searchStickerCts = null;
            }
        }
        catch (Exception)
        {
            // ignored
        }
    }

    /// <summary>
    /// Each call first cancels the previous search, so only the latest text can publish hints.
    /// Empty text, or text longer than 500 characters, clears the search text and hides the hint
    /// without searching.
    /// </summary>
    public void StartSearchSticker(string text)
    {
        CancelSearchSticker();
        if (text.Length == 0 || text.Length > 500)
        {
            SearchStickerText = "";
            if (ShowStickerHint)
            {
                // Hiding goes through the dispatcher so that the change to ShowStickerHint reaches
                // the UI thread.
                DispatcherUtil.BeginInvoke(()=> {ShowStickerHint = false;});
            }
            return;
        }
        
        // SearchSticker reads SearchStickerText rather than taking a parameter, so the text must
        // be stored before the task starts.
        SearchStickerText = text;
        searchStickerCts = new CancellationTokenSource();
        var token = searchStickerCts.Token;
        // The token is also passed to Task.Run, so a search cancelled before it is scheduled never
        // runs.
        Task.Run(()=>SearchSticker(token),token);
    }

    /// <summary>
    /// Unlike the rejected-text branch of StartSearchSticker, this hides the hint unconditionally
    /// and sets it directly rather than through the dispatcher.
    /// </summary>
    public void ClearSearchSticker()
    {
        CancelSearchSticker();
        SearchStickerText = "";
        ShowStickerHint = false;
    }

    /// <summary>
    /// Collects every sticker whose keyword equals the search text, ignoring case on both sides,
    /// from the keyword cache for the current sticker language. When that language is not English,
    /// it also searches the English cache. The token is checked before each entry, so a newer
    /// search stops this one promptly.
    /// </summary>
    private void SearchSticker(CancellationToken token)
    {
        try
        {
            if (token.IsCancellationRequested) return;
            var keyword = SearchStickerText.ToLower();
            var searchedCardSticker = new Dictionary<string, int>();
            var searchStickerList = new List<StickerData>();
            var language = CommonUtil.GetStickerKeywordLanguage();
            var cacheData = DataManager.GetInstance().GetStickerKeywordCache(language);
            // With no cache for the language, this asks StickerManager to check keywords, hides
            // any hint and returns. Results can appear only on a later search.
            if (cacheData == null)
            {
                StickerManager.GetInstance().CheckStickerKeywords();
                if (ShowStickerHint)
                {
                    DispatcherUtil.BeginInvoke(()=>
                    {
                        if (token.IsCancellationRequested) return;
                        ShowStickerHint = false;
                    });
                }
                return;
            }
            for (var i = 0; i < cacheData.Count; i++)
            {
                try
                {
                    if (token.IsCancellationRequested) return;
                    // If an entry is not a JsonObject or lacks a field, the access throws. The
                    // per-entry catch skips only that entry.
                    var data = cacheData[i] as JsonObject;
                    if (data["keyword"].ToString().ToLower().Equals(keyword))
                    {
                        var stickerId = data["stickerId"].ToString();
                        var productId = data["productId"].ToString();
                        // The dedup key joins product and sticker ids; for example, product "12"
                        // and sticker "3" give "12_3". A sticker listed under several keywords or
                        // languages is added once.
                        if (searchedCardSticker.ContainsKey(productId + "_" + stickerId)) continue;

                        var name = data["name"].ToString();
                        var stickerPath = DataManager.GetInstance().GetFolder() + ConstantUtil.SEPARATOR +
                                          productId + '_' + stickerId + ".png";
                        // When no local PNG exists, the sticker is queued for download and its
                        // remote URL is used as the path for now. The hint list can therefore mix
                        // local files and URLs.
                        if (!File.Exists(stickerPath))
                        {
                            var url = String.Format(ServerConstant.GetStickerS3Domain(), productId, stickerId);
                            DownloadStickerUtil.GetInstance().Add(url, stickerPath, productId, stickerId);
                            stickerPath = url;
                        }
                        searchStickerList.Add(new StickerData()
                        {
                            stickerId = stickerId,
                            StickerPath = stickerPath,
                            productId = productId,
                            name = name,
                            title = "",
                            desc = "",
                            author = "",
                            IsDownloaded = false
                        });
                        searchedCardSticker.Add(productId + "_" + stickerId, 0);
                    }
                }
                catch (Exception)
                {
                }
            }

            // The dedup dictionary from the first pass is kept. A sticker found in both caches
            // keeps its place from the current-language pass, and English matches are appended
            // after it.
            if (!language.Equals(CommonConstant.GlobalLangChar.ENGLISH_UNDERSCORE))
            {
                cacheData =
                    DataManager.GetInstance().GetStickerKeywordCache(CommonConstant.GlobalLangChar.ENGLISH_UNDERSCORE);
                if (cacheData != null)
                {
                    for (var i = 0; i < cacheData.Count; i++)
                    {
                        try
                        {
                            if (token.IsCancellationRequested) return;
                            var data = cacheData[i] as JsonObject;
                            if (data["keyword"].ToString().ToLower().Equals(keyword))
                            {
                                var stickerId = data["stickerId"].ToString();
                                var productId = data["productId"].ToString();
                                if (searchedCardSticker.ContainsKey(productId + "_" + stickerId)) continue;

                                var name = data["name"].ToString();
                                var stickerPath = DataManager.GetInstance().GetFolder() + ConstantUtil.SEPARATOR +
                                                  productId + '_' + stickerId +
                                                  ".png";
                                if (!File.Exists(stickerPath))
                                {
                                    var url = String.Format(ServerConstant.GetStickerS3Domain(),
                                        productId, stickerId);
                                    DownloadStickerUtil.GetInstance().Add(url, stickerPath, productId, stickerId);
                                    stickerPath = url;
                                }
                                searchStickerList.Add(new StickerData()
                                {
                                    stickerId = stickerId,
                                    StickerPath = stickerPath,
                                    productId = productId,
                                    name = name,
                                    title = "",
                                    desc = "",
                                    author = "",
                                    IsDownloaded = false
                                });
                                searchedCardSticker.Add(productId + '_' + stickerId, 0);
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
            }

            // With no matches and a visible hint, the hint is hidden. This runs on the dispatcher
            // and is skipped if the search has been cancelled by then.
            if (searchStickerList.Count == 0 && ShowStickerHint)
            {
                DispatcherUtil.BeginInvoke(()=>
                {
                    if (token.IsCancellationRequested) return;
                    ShowStickerHint = searchStickerList.Count > 0;
                });
            }
            else
            {
                // This branch runs when there are matches, or when there are none and the hint is
                // already hidden. In the second case it assigns an empty sorted list and keeps the
                // hint hidden.
                DispatcherUtil.BeginInvoke(()=>
                {
                    if (token.IsCancellationRequested) return;
                    // The search text may have been cleared between the search and this dispatch.
                    // Emptying the list then makes the hint hidden instead of showing stale
                    // results.
                    if (searchStickerList.Count > 0 && (SearchStickerText.Length == 0))
                    {
                        searchStickerList.Clear();
                    }
                    StickerHintList = StickerManager.GetInstance().SortStickerHintList(searchStickerList);
                    ShowStickerHint = searchStickerList.Count > 0;
                });
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// A post created by the current account is deleted with DeleteNote, passing account id, token
    /// and note id. Any other post goes through DeleteNoteByAdmin, which also passes the room id.
    /// Both callbacks handle results the same way: result_code 1 removes the post locally, 311
    /// raises ShowCusBan, and any other code, a parse failure or a request error raises
    /// ServiceError.
    /// </summary>
    public void DeletePost(PostData postData)
    {
        if (postData.CreatorId == DataManager.GetInstance().GetAccountId())
        {
            AccountManager.GetInstance().DeleteNote(delegate(dynamic data)
            {
                try
                {
                    var resultNode = data as JsonObject;
                    int resultCode = (int)resultNode["result_code"];
                    if (resultCode == 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            try
                            {
                                // Single throws when no post, or more than one post, has this
                                // NoteId. The catch below then also skips the mask update, the
                                // cache reset and the album cleanup.
                                PostMessages.Remove(PostMessages.Where(i => i.NoteId == postData.NoteId).Single());
                                // EmptyPostMsgMask is set to true while posts remain and to false
                                // when the list becomes empty.
                                if (PostMessages.Count > 0)
                                {
                                    EmptyPostMsgMask = true;
                                }
                                else
                                {
                                    EmptyPostMsgMask = false;
                                }
                                // The room's post cache is reset after the list changes. Album
                                // file deletion is queued to the thread pool, so disk I/O does not
                                // run on the dispatcher.
                                DataManager.GetInstance().ResetPostCache(postData.RoomId);
                                if (postData.Type == CommonConstant.PostType.ALBUM)
                                {
                                    ThreadPool.QueueUserWorkItem(o => DeleteAlbumLocalPhoto(postData));
                                }
                            }                            
                            catch (Exception)
                            {
                            }
                        });
                    }
                    else
                    {
                        // Any code other than 1 or 311 falls through to the generic service-error
                        // action.
                        if (resultCode == 311)
                        {
                            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ShowCusBan });
                        }
                        else
                        {
                            HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                        }
                    }
                }
                catch (Exception)
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                }
                
            }, delegate(Exception e)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            }, DataManager.GetInstance().GetAccountId(),
            DataManager.GetInstance().GetSetting(SettingKeys.Token),
            postData.NoteId);
        }
        else
        {
            // The callbacks mirror the owner branch; only the request differs, adding RoomId
            // before NoteId.
            AccountManager.GetInstance().DeleteNoteByAdmin(delegate(dynamic data)
            {
                try
                {
                    var resultNode = data as JsonObject;
                    int resultCode = (int)resultNode["result_code"];
                    if (resultCode == 1)
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            try
                            {
                                PostMessages.Remove(PostMessages.Where(i => i.NoteId == postData.NoteId).Single());
                                if (PostMessages.Count > 0)
                                {
                                    EmptyPostMsgMask = true;
                                }
                                else
                                {
                                    EmptyPostMsgMask = false;
                                }
                                DataManager.GetInstance().ResetPostCache(postData.RoomId);
                                if (postData.Type == CommonConstant.PostType.ALBUM)
                                {
                                    ThreadPool.QueueUserWorkItem(o => DeleteAlbumLocalPhoto(postData));
                                }
                            }
                            catch (Exception)
                            {
                            }
                        });
                    }
                    else
                    {
                        if (resultCode == 311)
                        {
                            HandleMainchatAction.Execute(new MainChatAction()
                                { Type = MainChatActionType.ShowCusBan });
                        }
                        else
                        {
                            HandleMainchatAction.Execute(new MainChatAction()
                                { Type = MainChatActionType.ServiceError });
                        }
                    }
                }
                catch (Exception)
                {
                    HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
                }
            }, delegate(Exception e)
            {
                HandleMainchatAction.Execute(new MainChatAction() { Type = MainChatActionType.ServiceError });
            }, DataManager.GetInstance().GetAccountId(),
                DataManager.GetInstance().GetSetting(SettingKeys.Token),
                postData.RoomId,
                postData.NoteId);
        }
    }

    /// <summary>
    /// For each attached file, deletes two copies from the album folder, named ObjectId plus the
    /// original extension, and ObjectId with "_origin" plus that extension. For example, ObjectId
    /// "a1" and FileName "p.jpg" give a1.jpg and a1_origin.jpg. The try is per file, so one failed
    /// delete does not stop the rest.
    /// </summary>
    private void DeleteAlbumLocalPhoto(PostData data)
    {
        var folderPath = DataManager.GetInstance().GetFolder() + ConstantUtil.ALBUM_PREFIX;
        var path = "";
        foreach (var file in data.Files)
        {
            try
            {
                path = folderPath + ConstantUtil.SEPARATOR + file.ObjectId + Path.GetExtension(file.FileName);
                if (File.Exists(path)) File.Delete(path);
                path = $"{folderPath}{ConstantUtil.SEPARATOR}{file.ObjectId}_origin{Path.GetExtension(file.FileName)}";
                if (File.Exists(path)) File.Delete(path);
            }
            catch
            {
            }
        }
    }

    public string DateGridText
    {
        get => dateGridText;
        set
        {
            if (dateGridText == value) return;
            dateGridText = value;
            OnPropertyChanged();
        }
    }

    public bool DateGridVisibility
    {
        get => dateGridVisibility;
        set
        {
            if (dateGridVisibility == value) return;
            dateGridVisibility = value;
            OnPropertyChanged();
        }
    }

    public bool UseQuote
    {
        get => useQuote;
        set
        {
            if (useQuote == value) return;
            useQuote = value;
            // Passing nameof(UseQuote) raises the same notification as relying on the caller
            // member name.
            OnPropertyChanged(nameof(UseQuote));
        }
    }

    /// <summary>
    /// An auto-property that raises no change notification, so bindings do not see later
    /// assignments.
    /// </summary>
    public string UseQuoteAccount { get; set; }

    /// <summary>
    /// Together with UseQuoteContent and UseQuoteGifUrl, this holds the quoted message shown while
    /// UseQuote is set. Each setter notifies only on change.
    /// </summary>
    public string UseQuoteTitle
    {
        get => useQuoteTitle;
        set
        {
            if (useQuoteTitle == value) return;
            useQuoteTitle = value;
            OnPropertyChanged();
        }
    }

    public string UseQuoteContent
    {
        get => useQuoteContent;
        set
        {
            if (useQuoteContent == value) return;
            useQuoteContent = value;
            OnPropertyChanged();
        }
    }

    public string UseQuoteGifUrl
    {
        get => useQuoteGifUrl;
        set
        {
            if (useQuoteGifUrl == value) return;
            useQuoteGifUrl = value;
            OnPropertyChanged();
        }
    }
}
