/*
 * Handles three card-window actions. Pasting multi-line text into a checklist item editor turns
 * each non-empty line into a new checklist item, sent to the server in one request. Adding the
 * card to a calendar runs on a worker thread and reports its result through an animated status
 * message. The draft buttons copy saved title or content drafts back into the editing fields.
 * Server replies change the UI only inside DispatcherUtil.BeginInvoke, and the wait cursor set
 * before the request is cleared or restored in every reply path.
 */
using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using GiphyDotNet.Model.Results;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Reflection.Metadata;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Forms;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Application = System.Windows.Application;
using Border = System.Windows.Controls.Border;
using Button = System.Windows.Controls.Button;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DragEventArgs = System.Windows.DragEventArgs;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using Point = System.Drawing.Point;
using Rectangle = System.Windows.Shapes.Rectangle;
using ScrollChangedEventArgs = System.Windows.Controls.ScrollChangedEventArgs;
using ScrollEventArgs = System.Windows.Controls.Primitives.ScrollEventArgs;
using TextBox = System.Windows.Controls.TextBox;

namespace LorraRex.Views
{
    /// <summary>
    /// Interaction logic for KanbanCardWindow.xaml
    /// </summary>
    public partial class KanbanCardWindow : Window, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// Intercepts Ctrl+V only when the clipboard text holds a line break; a single-line paste
        /// is left unhandled, so the TextBox pastes it normally.
        /// </summary>
        private void textEditCheckListItemTitle_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
            {
                if (e.Key == Key.V)
                {
                    if (Clipboard.ContainsText())
                    {
                        string textStr = System.Windows.Clipboard.GetText();
                        if (textStr.Contains(Environment.NewLine) || textStr.Contains("\n") || textStr.Contains("\r") || textStr.Contains("\r"))
                        {
                            // String.Split tries the separators in array order at each position,
                            // so "\r\n" is consumed as one break before "\n" or "\r" can match;
                            // for example "a\r\nb" becomes ["a", "b"].
                            List<string> lstStr = new List<string>(textStr.Split(new string[] {Environment.NewLine, "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries));

                            // Relies on the sender being a TextBox whose DataContext is the card
                            // detail; any other sender gives null here.
                            KanbanCardDetailData kanbanCardDetailData = (sender as System.Windows.Controls.TextBox).DataContext as KanbanCardDetailData;

                            // Walks backwards so RemoveAt never shifts an index not yet visited;
                            // whitespace-only lines such as "   " are removed after trimming.
                            for (int i = lstStr.Count - 1; i >= 0; i--)
                            {
                                var item = lstStr[i].Trim();
                                if (item != string.Empty)
                                {
                                    lstStr[i] = item;
                                }
                                else
                                {
                                    lstStr.RemoveAt(i);
                                }
                            }

                            // Two or more lines go to the server in one batch, cut to the first
                            // KanbanMaxFileCount lines; exactly one line uses the single-item path
                            // instead.
                            if (lstStr.Count > 1)
                            {
                                if (lstStr.Count > KanbanMaxFileCount)
                                {
                                    lstStr.RemoveRange(KanbanMaxFileCount, lstStr.Count - KanbanMaxFileCount);
                                }

                                AddCardCheckListItems(kanbanCardDetailData, lstStr);
                            }
                            else if (lstStr.Count == 1)
                            {
                                AddKanbanCardCheckListItem(lstStr[0], kanbanCardDetailData);
                            }

                            // Marked handled even when every line was blank, so pasting only blank
                            // lines inserts nothing at all.
                            e.Handled = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Posts the board id, card key and line array, then appends the items the server returns
        /// rather than the local lines; a null list sends nothing.
        /// </summary>
        private void AddCardCheckListItems(KanbanCardDetailData kanbanCardDetailData, List<string> lines)
        {
            if (lines == null)
                return;
            var node = new JsonObject()
            {
                ["kanbanId"] = viewModel.KanbanId,
                ["kkey"] = viewModel.CardId,
                ["items"] = JsonSerializer.SerializeToNode(lines ?? new List<string>())
            };
            // Keeps the previous cursor so the failure paths can restore it after the wait cursor.
            var defaultCursor = Mouse.OverrideCursor;
            Mouse.OverrideCursor = System.Windows.Input.Cursors.Wait;
            AccountManager.GetInstance().CreateCardCheckListItems(
              (data) =>
              {
                  JsonObject res = (data as JsonObject);
                  try
                  {
                      // A reply without "status" throws here and falls into the catch below, which
                      // shows "Service Invalid.".
                      int status = int.Parse(res["status"].ToString());

                      if (status == 1)
                      {
                          // A missing "t" counts as 0; the time is written both to the current
                          // board, when there is one, and to the first card detail message.
                          long lastLogTime = res["t"] == null ? 0 : (long)res["t"];
                          if (CurrentKanban != null)
                          {
                              CurrentKanban.LastLogTime = lastLogTime;
                          }
                          viewModel.KanbanCardDetailMessages[0].LastLogTime = lastLogTime;
                          JsonArray resItems = CommonUtil.GetJArrayFromJson(res, "items");

                          // The checklist and its count change only inside this dispatcher call.
                          DispatcherUtil.BeginInvoke(() =>
                          {
                              foreach (JsonNode itemNode in resItems)
                              {
                                  var itemId = CommonUtil.GetLongFromJson(itemNode as JsonObject, "id", 0);
                                  // Each item takes its title from "t" and its id from "id", which
                                  // defaults to 0; the current time in milliseconds is passed as a
                                  // string.
                                  CheckListItemData newCheckListItem = new CheckListItemData(CommonUtil.GetStringFromJson(itemNode as JsonObject, "t", ""), TimeUtil.GetCurrentMilliseconds().ToString())
                                  {
                                      ItemId = itemId,
                                      ItemIdName = itemId.ToString(),
                                      IsEnabled = true
                                  };
                                  // Draft starts out equal to Title.
                                  newCheckListItem.Draft = newCheckListItem.Title;
                                  kanbanCardDetailData.CheckItemList.Add(newCheckListItem);
                              }
                              kanbanCardDetailData.CheckItemCount = kanbanCardDetailData.CheckItemList.Count;
                              kanbanCardDetailData.IsAddNewItem = false;
                              // Calls the add-item click handler directly, with null event args,
                              // after the whole batch is added.
                              AddCheckListItem_MouseLeftButtonDown(kanbanCardDetailData, null);
                              // Success clears the override outright, while the failure paths put
                              // back the saved cursor.
                              Mouse.OverrideCursor = null;
                              RemindBoardDataChange(7, null);
                          });
                      }
                      else
                      {
                          DispatcherUtil.BeginInvoke(() =>
                          {
                              Mouse.OverrideCursor = defaultCursor;
                              // Status 31 shows the no-edit-permission notice, 311 shows
                              // ShowCusBan, and any other code shows an error with the number, for
                              // example "Service Error: 5".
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
                                  ShowServiceErrorDialog("Service Error: " + status);
                              }
                              kanbanCardDetailData.IsAddNewItem = false;
                          });
                      }
                      // Runs for every parsed status, success or not, outside the dispatcher call.
                      CheckRefreshDataAndFalseEdited();
                  }
                  catch (Exception exception)
                  {
                      // Covers bad JSON shapes and failed casts inside the reply handler; it
                      // restores the cursor and clears the add-item flag just as a non-success
                      // status does.
                      DispatcherUtil.BeginInvoke(() =>
                      {
                          Mouse.OverrideCursor = defaultCursor;
                          LogUtil.GetInstance().Debug(typeof(KanbanFileData), "Error: " + exception.Message);
                          ShowServiceErrorDialog("Service Invalid.");
                          CheckRefreshDataAndFalseEdited();
                          kanbanCardDetailData.IsAddNewItem = false;
                      });
                  }
              },
              (ee) =>
              {
                  // Transport failure: the HTTP status code appears in the log only when the error
                  // is a WebException carrying an HttpWebResponse; otherwise that part of the
                  // message is empty.
                  DispatcherUtil.BeginInvoke(() =>
                  {
                      LogUtil.GetInstance().Debug(typeof(KanbanCardWindow), "Webservice request failed, status code:" + ((ee as WebException)?.Response as HttpWebResponse)?.StatusCode.ToString() + ", " + ee.Message);
                      Mouse.OverrideCursor = defaultCursor;
                      ShowServiceErrorDialog("Service Invalid.");
                      CheckRefreshDataAndFalseEdited();
                      kanbanCardDetailData.IsAddNewItem = false;
                  });
              },
              DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
              node
              );
        }

        /// <summary>
        /// Acts on the first card detail message and does nothing when there is none.
        /// </summary>
        private void BtnAddToCalendar_Click(object sender, RoutedEventArgs e)
        {
            KanbanCardDetailData kanbanCardDetail = null;
            if (viewModel.KanbanCardDetailMessages != null && viewModel.KanbanCardDetailMessages.Count > 0)
            {
                kanbanCardDetail = viewModel.KanbanCardDetailMessages[0];
            }
            if (kanbanCardDetail != null)
            {
                // The calendar call runs on a thread-pool thread and only its result returns to
                // the dispatcher; a false result shows the permission message with the alert icon.
                ThreadPool.QueueUserWorkItem(o =>
                {
                    if (CommonUtil.AddToCalendar(kanbanCardDetail.Title, kanbanCardDetail.Expire))
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowAnime(Application.Current.Resources["ADD_TO_CALENDAR"].ToString(), false);
                        });
                    }
                    else
                    {
                        DispatcherUtil.BeginInvoke(() =>
                        {
                            ShowAnime(Application.Current.Resources["AUTH_CALENDARE_NO_PERMISSION"].ToString(), true);
                        });
                    }
                });
            }
        }

        /// <summary>
        /// Sets the message and icon flag before starting the storyboard, so the animation plays
        /// with the new text.
        /// </summary>
        private void ShowAnime(string msg, bool showAlertIcon)
        {
            viewModel.AlertMsg = msg;
            viewModel.ShowAlertIcon = showAlertIcon;
            ((Storyboard)this.FindResource("storyAlertStatus1")).Begin();
        }

        /// <summary>
        /// Overwrites the title being edited with the saved draft without asking first; the content
        /// button below does the same for the content.
        /// </summary>
        private void ImportTitleDraft_Click(object sender, RoutedEventArgs e)
        {
            viewModel.EditingTitle = viewModel.TitleDraft;
        }
        private void ImportContentDraft_Click(object sender, RoutedEventArgs e)
        {
            viewModel.EditingContent = viewModel.ContentDraft;
        }


    }
}
