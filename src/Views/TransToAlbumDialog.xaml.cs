/*
 * Lets the user pick where chat files go: a new album, through the radio button, or one of the
 * room's albums listed from the server. The constructor binds the list to AlbumList and starts
 * LoadAlbums. LoadAlbums asks AccountManager for the room's notes of the album type and adds each
 * returned note as a PostData through DispatcherUtil.BeginInvoke. The caller reads DialogResult
 * and then GetSelectedAlbum. Picking an album unchecks New album, and OK does nothing until one of
 * the two is chosen.
 */
using System;
using System.Collections.ObjectModel;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;

namespace LorraRex.Views
{
    /// <summary>
    /// Where chat files go (MainChat's add to album): a new album, or one of the room's albums.
    /// DialogResult true when chosen; GetSelectedAlbum() gives the album, null for a new one.
    /// </summary>
    public partial class TransToAlbumDialog : Window
    {
        /// <summary>
        /// Never null, since a null roomId becomes ""; that makes LoadAlbums return without a
        /// request.
        /// </summary>
        private readonly string RoomId;

        /// <summary>
        /// Bound as the list's ItemsSource, so albums added after the reply show without rebinding.
        /// </summary>
        private ObservableCollection<PostData> AlbumList = new ObservableCollection<PostData>();

        public TransToAlbumDialog(string roomId)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            RoomId = roomId ?? "";
            listAlbum.ItemsSource = AlbumList;
            LoadAlbums();
        }

        public PostData GetSelectedAlbum()
        {
            // A checked New album wins: the result is null even if an album is still selected.
            return radioNewAlbum.IsChecked == true ? null : listAlbum.SelectedItem as PostData;
        }

        // The room's albums (its notes of type album), as MainChatViewModel lists a room's notes.
        private void LoadAlbums()
        {
            if (RoomId.Length == 0)
            {
                return;
            }
            AccountManager.GetInstance().GetRoomNoteList(data =>
            {
                try
                {
                    JsonObject response = data as JsonObject;
                    // A reply whose status isn't 1 adds nothing. A reply that isn't an object, or
                    // lacks the status key, throws here and lands in the catch.
                    if ((int)response[Constants.STATUS] != 1)
                    {
                        return;
                    }
                    JsonArray notes = response[Constants.RESPONSE_KEY_NOTE_LIST] as JsonArray;
                    string myAccount = DataManager.GetInstance().GetAccount();
                    // The bound collection is changed inside DispatcherUtil.BeginInvoke, outside
                    // this try block.
                    DispatcherUtil.BeginInvoke(() =>
                    {
                        foreach (JsonNode node in notes)
                        {
                            JsonObject note = node as JsonObject;
                            // Entries that aren't JSON objects are skipped.
                            if (note == null)
                            {
                                continue;
                            }
                            AlbumList.Add(PostData.FromNote(note, RoomId, myAccount, true));
                        }
                    });
                }
                catch (Exception e)
                {
                    LogUtil.GetInstance().Debug(typeof(TransToAlbumDialog), "LoadAlbums: " + e.Message);
                }
            }, e =>
            {
                // A failed request only logs, so the list stays empty and New album is still the
                // way on.
                LogUtil.GetInstance().Debug(typeof(TransToAlbumDialog), "LoadAlbums: " + e.Message);
            }, DataManager.GetInstance().GetAccountId(), DataManager.GetInstance().GetSetting(SettingKeys.Token),
            RoomId, false, -1, ConstantUtil.NOTE_TYPE_ALBUM);
        }

        private void listAlbum_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (listAlbum.SelectedItem != null)
            {
                // Picking an album unchecks New album, keeping the two choices apart.
                radioNewAlbum.IsChecked = false;
            }
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            // With neither chosen, OK leaves the dialog open.
            if (radioNewAlbum.IsChecked != true && listAlbum.SelectedItem == null)
            {
                return;
            }
            // Setting DialogResult closes a window opened with ShowDialog.
            DialogResult = true;
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Escape counts as Cancel.
                DialogResult = false;
            }
        }
    }
}
