/*
 * A window lets the user pick a feedback emoji from recent and full lists, filter the full list by
 * keyword, and read the choice from SelectedNum after it closes. The constructor builds the view
 * model from the initial selection and subscribes to the MqttEvent singleton's emoji-downloaded
 * event, which OnClosed removes. Each text change cancels any running search and either restores
 * the full list or starts a background search thread. That thread waits briefly, filters
 * AllEmojiList by keyword and posts the result to the UI thread. Download notifications refresh
 * image paths of matching items on the UI thread.
 */
using LorraRex.DB.Data;
using LorraRex.Messages;
using LorraRex.Mqtt.Event;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace LorraRex.Views;

public partial class FeedbackMoreDialog : Window
{
    private FeedbackMoreDialogViewModel viewModel;

    private Thread SearchEmojiThread = null;
    /// <summary>
    /// Each search gets a fresh source, so cancelling it makes a superseded search stop at its next
    /// check.
    /// </summary>
    private CancellationTokenSource _searchEmojiCts = null;

    /// <summary>
    /// Stays 0 when the window is closed by Escape, an outside click or the close button, since
    /// only an emoji click assigns it.
    /// </summary>
    public int SelectedNum = 0;

    public FeedbackMoreDialog(int selectedNum)
    {
        InitializeComponent();

        viewModel = new FeedbackMoreDialogViewModel(selectedNum);
        DataContext = viewModel;
        viewModel.AppName = Properties.Resources.FeedbackMore_Title;

        RegisterEvent();
    }

    protected override void OnClosed(EventArgs e)
    {
        // The event source is a singleton, so without unsubscribing its handler list would keep
        // this closed window reachable.
        UnRegisterEvent();

        // The forced collections are queued on the dispatcher, so they run after the close has
        // finished.
        DispatcherUtil.BeginInvoke(() =>
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            GC.WaitForFullGCComplete();

        }, 0);

        base.OnClosed(e);
    }

    private void RegisterEvent()
    {
        MqttEvent.GetInstance().OnEmojiDownloaded += FeedbackMore_OnEmojiDownloaded;
    }

    private void UnRegisterEvent()
    {
        MqttEvent.GetInstance().OnEmojiDownloaded -= FeedbackMore_OnEmojiDownloaded;
    }

    void FeedbackMore_OnEmojiDownloaded(int value)
    {
        // The event may be raised off the UI thread, so updates are marshalled; exceptions are
        // swallowed.
        DispatcherUtil.BeginInvoke(() =>
        {
            try
            {
                // Only the first item with the matching value in each list is updated.
                foreach (var cur in viewModel.RecentList)
                {
                    if (cur.Value == value)
                    {
                        cur.EmojiPath = FeedbackEmojiManager.GetInstance().GetFeedBackImg(value);
                        cur.EmojiPng = FeedbackEmojiManager.GetInstance().GetFeedBackPng(value);
                        break;
                    }
                }
                foreach (var cur in viewModel.EmojiList)
                {
                    if (cur.Value == value)
                    {
                        cur.EmojiPath = FeedbackEmojiManager.GetInstance().GetFeedBackImg(value);
                        cur.EmojiPng = FeedbackEmojiManager.GetInstance().GetFeedBackPng(value);
                        break;
                    }
                }
            }
            catch (Exception)
            {
                
            }
        }, 0);
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {  
         if (e.Key == Key.Escape)
         {
             Close();
         }
    }
    
     public void SetWindowPosition(double x, double y)
     {
         var owner = this.Owner;
         this.Left = x;
         this.Top = y;
     }
     
    private void Outside_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking the image clears the search text; an already empty box is left alone.
        if(textSearch.Text == "") return;
        viewModel.SearchText = "";
    }

    private void textSearch_KeyDown(object sender, KeyEventArgs e)
    {
        
    }

    private void textSearch_TextChanged(object sender, TextChangedEventArgs e)
    {
        if(textSearch.Text == "")
        {
            // Empty text restores the unfiltered list directly instead of running a search over
            // everything.
            CancelSearchEmoji();
            viewModel.EmojiList = viewModel.AllEmojiList;
        }
        else
        {
            StartSearchEmoji();
        }
    }

    public void CancelSearchEmoji()
    {
        _searchEmojiCts?.Cancel();
        _searchEmojiCts = null;
        SearchEmojiThread = null;
    }

    public void StartSearchEmoji()
    {
        CancelSearchEmoji();

        _searchEmojiCts = new CancellationTokenSource();
        var ct = _searchEmojiCts.Token;

        SearchEmojiThread = new Thread(() => SearchEmoji(ct));
        SearchEmojiThread.IsBackground = true;
        SearchEmojiThread.Start();
    }

    private void SearchEmoji(CancellationToken ct)
    {
        // Runs on the background thread and reads view-model state without locking.
        if(viewModel ==null|| viewModel.SearchText == null)
        return;

        var searchText = viewModel.SearchText.ToLower();

        try
        {
            // Waits up to 100 ms but wakes early when cancelled, which debounces typing: typing
            // "smi" quickly cancels the searches for "s" and "sm", and only the last runs.
            ct.WaitHandle.WaitOne(100);
            if (ct.IsCancellationRequested) return;

            ObservableCollection<EmojiData> tempList = new ObservableCollection<EmojiData>();

            foreach (var cur in viewModel.AllEmojiList)
            {
                if (ct.IsCancellationRequested) return;

                // An emoji is added once when any keyword contains the lowercased text; "smi"
                // matches the keyword "Smile".
                for (int i = 0; i < cur.Keywords.Count; i++)
                {
                    if (cur.Keywords[i].ToString().ToLower().Contains(searchText))
                    {
                        tempList.Add(cur);
                        break;
                    }
                }
            }

            DispatcherUtil.BeginInvoke(() =>
            {
                // Replaces EmojiList as a whole rather than editing the bound collection from the
                // worker thread.
                viewModel.EmojiList = tempList;

            }, 0);
        }
        catch (Exception)
        {
            
        }
    }

    private void Emoji_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var item = (sender as Border).DataContext as EmojiData;

        // An item marked as current yields 4 instead of its own value.
        SelectedNum = item.IsCurrent ? 4 : item.Value;

        Close();
    }

    private void Border_MouseEnter(object sender, MouseEventArgs e)
    {
        var item = (sender as Border).DataContext as EmojiData;
        item.BindingGifUrl = item.EmojiGif;
    }

    private void Border_MouseLeave(object sender, MouseEventArgs e)
    {
        var item = (sender as Border).DataContext as EmojiData;
        // Clearing the binding on leave means the animation plays only while the pointer is over
        // the item.
        item.BindingGifUrl = null;
    }
}
