/*
 * A modal picker that shows screen-share sources with thumbnails and returns the user's choice
 * through SelectedSource and DialogResult. The constructor wraps each source with its thumbnail
 * and lists only those of type Screen. The Share button stays enabled only while an item is
 * selected. Share or a double-click sets SelectedSource and DialogResult true, while Cancel and
 * Close set DialogResult false.
 */
using LorraRex.Bean;
using LorraRex.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace LorraRex
{
    /// <summary>
    /// 群组通话屏幕分享来源选择对话框
    /// </summary>
    public partial class GroupCallScreenShareSourcePickerWindow : Window
    {
        public GroupCallScreenShareSource SelectedSource { get; private set; }

        public GroupCallScreenShareSourcePickerWindow(IEnumerable<GroupCallScreenShareSource> sources)
        {
            InitializeComponent();

            var thumbnailProvider = new GroupCallScreenShareThumbnailProvider();
            // ToList builds thumbnails at once for every source, including those dropped by the
            // filter below.
            var sourceList = sources.Select(source => new GroupCallScreenShareSourceViewItem
            {
                Source = source,
                Thumbnail = thumbnailProvider.CreateThumbnail(source)
            }).ToList();

            // Only Screen sources reach the list, so SelectedSource can only ever be a screen.
            screenItems.ItemsSource = sourceList.Where(s => s.Source.Type == GroupCallScreenShareSourceType.Screen).ToList();
        }

        private void Share_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, DialogResult stays unset and the window remains open.
            SelectedSource = GetSelectedSource();
            if (SelectedSource != null)
            {
                DialogResult = true;
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void SourceItems_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            shareButton.IsEnabled = GetSelectedSource() != null;
        }

        private void SourceItems_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // This reads the selection of the list that raised the event; a double-click while no
            // item is selected leaves the window open.
            SelectedSource = (sender as ListBox)?.SelectedItem is GroupCallScreenShareSourceViewItem selected ? selected.Source : null;
            if (SelectedSource != null)
            {
                DialogResult = true;
            }
        }

        private GroupCallScreenShareSource GetSelectedSource()
        {
            // Returns null when nothing is selected, which keeps shareButton disabled through
            // SelectionChanged.
            return screenItems.SelectedItem is GroupCallScreenShareSourceViewItem selected ? selected.Source : null;
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
