/*
 * Launches a GIF or sticker search on the thread pool, picked by the view model's StickerOrGif
 * string, with a fresh cancellation token kept in searchCts.
 */
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Web;
using System.Text.Json;

using GiphyDotNet.Manager;
using GiphyDotNet.Model.Parameters;

using LorraRex.DB;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using System.Windows.Controls;
using System.Windows.Interop;

namespace LorraRex.Views
{
    public partial class StickerGiphyWindow : Window
    {
        private void StartSearchThread()
        {
            StopSearchThread();

            searchCts = new CancellationTokenSource();
            var token = searchCts.Token;

            // StickerOrGif is compared with the enum member names; any other value starts no task.
            if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.gif.ToString())
            {
                // Given to Task.Run as well, the token stops the delegate from starting if it is
                // cancelled before scheduling.
                Task.Run(() => SearchGiphy(token), token);
            }
            else if (viewModel.StickerOrGif == StickerGiphyWindowViewModel.StickerType.sticker.ToString())
            {
                Task.Run(() => SearchSticker(token), token);
            }
        }
    }
}
