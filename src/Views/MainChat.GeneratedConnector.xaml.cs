using CefSharp;
using CommunityToolkit.Mvvm.Messaging;
using Google.Apis.Calendar.v3.Data;
using GiphyDotNet.Model.GiphyObjects;
using NReco.VideoInfo;
using LetsCalendar.Interfaces;
using LorraRex.Api;
using LorraRex.Controllers;
using LorraRex.CustomControl;
using LorraRex.CustomControl.msgCpnt;
using LorraRex.Event;
using LorraRex.Message;
using LorraRex.Misc;
using LorraRex.Misc.Commands;
using LorraRex.Misc.Helpers;
using LorraRex.Misc.Services;
using LorraRex.Models;
using LorraRex.socket_services;
using LorraRex.stores;
using LorraRex.stores.ChatInput;
using LorraRex.ViewModel;
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using static System.Net.Mime.MediaTypeNames;
using TheArtOfDev.HtmlRenderer.WPF;
using System.Windows.Shapes;
using System.Drawing;
using System.Text.Json;
using File = System.IO.File;
using Path = System.IO.Path;
using Image = System.Windows.Controls.Image;
using System.Media;
using System.Text.Json.Serialization;
using Rectangle = System.Windows.Shapes.Rectangle;
using ColorConverter = System.Windows.Media.ColorConverter;
using Google.Apis.Auth.OAuth2;
using System.Web;
using Google.Apis.Util.Store;
using LetsCalendar;

namespace LorraRex.Views {
    /// <summary>
    /// Interaction logic for MainChat.xaml
    /// </summary>
    public partial class MainChat : UserControl, IDisposable, IRecipient<MainChatViewModel.MainChatAction>, IComponentConnector, IStyleConnector {

        public void Receive(MainChatViewModel.MainChatAction action) {
            switch (action) {
                case MainChatViewModel.MainChatAction.ScrollToEnd:
                    break;
                case MainChatViewModel.MainChatAction.UpdateBotCmd:
                    break;
            }
        }

        [GeneratedCode("PresentationBuildTasks", "10.0.9.0")]
        [DebuggerNonUserCode]
        [EditorBrowsable(EditorBrowsableState.Never)]
        void IStyleConnector.Connect(int connectionId, object target) {
            switch (connectionId)
            {
            case 1:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;
                break;
            case 2:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 3:
                ((UIElement)(target)).MouseDown += this.AnnounceMessage_MouseDown;
                break;
            case 4:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.TextBox_Loaded;
                break;
            case 5:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;
                break;
            case 6:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 7:
                ((UIElement)(target)).MouseDown += this.Grid_MouseDown_1;
                break;
            case 8:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 9:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 10:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 11:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 12:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 13:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.TextBox_Loaded;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.TextBox_DataContextChanged;

                ((UIElement)(target)).PreviewMouseDown += this.TextBox_PreviewMouseDown;

                ((UIElement)(target)).MouseLeave += this.TextBox_MouseLeave;

                break;
            case 14:
                ((UIElement)(target)).MouseLeave += this.TextBox_MouseLeave;

                ((UIElement)(target)).PreviewMouseDown += this.TextBox_PreviewMouseDown;

                break;
            case 15:
                ((UIElement)(target)).MouseLeftButtonUp += this.HtmlLable_MouseLeftButtonUp;

                ((UIElement)(target)).KeyDown += this.HtmlLabel_KeyDown;

                break;
            case 16:
                ((UIElement)(target)).MouseLeftButtonDown += this.Grid_MouseLeftButtonDown_1;
                break;
            case 17:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 18:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 19:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 20:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 21:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 22:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 23:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 24:
                ((UIElement)(target)).MouseLeftButtonUp += this.HtmlLable_MouseLeftButtonUp;

                ((UIElement)(target)).KeyDown += this.HtmlLabel_KeyDown;

                break;
            case 25:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 26:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 27:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 28:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 29:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 30:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 31:
                ((UIElement)(target)).MouseDown += this.DownloadBtn_click;
                break;
            case 32:
                ((UIElement)(target)).MouseUp += this.Image_MouseUp;
                break;
            case 33:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 34:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 35:
                ((UIElement)(target)).MouseDown += this.DownloadBtn_click;
                break;
            case 36:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 37:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 38:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 39:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 40:
                ((UIElement)(target)).MouseLeftButtonDown += this.Grid_MouseLeftButtonDown;
                break;
            case 41:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.Image_Loaded;

                ((UIElement)(target)).PreviewMouseLeftButtonDown += this.StickerImage_PreviewMouseLeftButtonDown;

                break;
            case 42:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 43:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 44:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.Grid_DataContextChanged;

                break;
            case 45:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 46:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 47:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 48:
                ((UIElement)(target)).MouseLeftButtonDown += this.Image_MouseLeftButtonDown;
                break;
            case 49:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.Image_Loaded;

                break;
            case 50:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 51:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 52:
                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.Grid_DataContextChanged;

                break;
            case 53:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.CheckBox_Click;

                break;
            case 54:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 55:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 56:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseLeftButtonDown += this.Image_MouseLeftButtonDown;

                break;
            case 57:
                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 58:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown_1;
                break;
            case 59:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown_1;
                break;
            case 60:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 61:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 62:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 63:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 64:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 65:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 66:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 67:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 68:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 69:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 70:
                ((UIElement)(target)).MouseLeftButtonDown += this.Video_MouseLeftButtonDown;
                break;
            case 71:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 72:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 73:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 74:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 75:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 76:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 77:
                ((UIElement)(target)).MouseLeftButtonDown += this.Voice_MouseLeftButtonDown;
                break;
            case 78:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 79:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 80:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 81:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 82:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 83:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 84:
                ((UIElement)(target)).MouseLeftButtonDown += this.ContactInfo_MouseLeftButtonDown;
                break;
            case 85:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 86:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 87:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 88:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 89:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 90:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 91:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 92:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 93:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 94:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 95:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 96:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 97:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 98:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 99:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 100:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 101:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 102:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 103:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 104:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonUnsend_Click;
                break;
            case 105:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 106:
                ((UIElement)(target)).MouseDown += this.AddCalendar_Click;
                break;
            case 107:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 108:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 109:
                ((UIElement)(target)).MouseLeftButtonDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 110:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 111:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 112:
                ((UIElement)(target)).MouseLeave += this.TextBox_MouseLeave;

                ((UIElement)(target)).PreviewMouseDown += this.TextBox_PreviewMouseDown;

                ((System.Windows.FrameworkElement)(target)).Loaded += this.TextBox_Loaded;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.TextBox_DataContextChanged;

                break;
            case 113:
                ((UIElement)(target)).MouseLeave += this.TextBox_MouseLeave;

                ((UIElement)(target)).PreviewMouseDown += this.TextBox_PreviewMouseDown;

                break;
            case 114:
                ((UIElement)(target)).MouseLeftButtonUp += this.HtmlLable_MouseLeftButtonUp;

                ((UIElement)(target)).KeyDown += this.HtmlLabel_KeyDown;

                break;
            case 115:
                ((UIElement)(target)).MouseLeftButtonDown += this.Grid_MouseLeftButtonDown_1;
                break;
            case 116:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 117:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 118:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 119:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 120:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 121:
                ((UIElement)(target)).MouseLeftButtonUp += this.ActionClick;
                break;
            case 122:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 123:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 124:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 125:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 126:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 127:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 128:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 129:
                ((UIElement)(target)).MouseDown += this.DownloadBtn_click;
                break;
            case 130:
                ((UIElement)(target)).MouseUp += this.Image_MouseUp;
                break;
            case 131:
                ((UIElement)(target)).MouseDown += this.DownloadBtn_click;
                break;
            case 132:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 133:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 134:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 135:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 136:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 137:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 138:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 139:
                ((UIElement)(target)).MouseLeftButtonDown += this.Grid_MouseLeftButtonDown;
                break;
            case 140:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.Image_Loaded;

                ((UIElement)(target)).PreviewMouseLeftButtonDown += this.StickerImage_PreviewMouseLeftButtonDown;

                break;
            case 141:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 142:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 143:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 144:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.Grid_DataContextChanged;

                break;
            case 145:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 146:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 147:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 148:
                ((UIElement)(target)).MouseLeftButtonDown += this.Image_MouseLeftButtonDown;
                break;
            case 149:
                ((System.Windows.FrameworkElement)(target)).Loaded += this.Image_Loaded;

                break;
            case 150:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 151:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 152:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 153:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                ((System.Windows.FrameworkElement)(target)).DataContextChanged += this.Grid_DataContextChanged;

                break;
            case 154:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.CheckBox_Click;

                break;
            case 155:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 156:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 157:
                ((UIElement)(target)).MouseLeftButtonDown += this.Image_MouseLeftButtonDown;
                break;
            case 158:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseLeftButtonDown += this.Image_MouseLeftButtonDown;

                break;
            case 159:
                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 160:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 161:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 162:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 163:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 164:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 165:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 166:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 167:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 168:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 169:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 170:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 171:
                ((UIElement)(target)).MouseLeftButtonDown += this.Video_MouseLeftButtonDown;
                break;
            case 172:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 173:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 174:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 175:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 176:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 177:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 178:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 179:
                ((UIElement)(target)).MouseLeftButtonDown += this.Voice_MouseLeftButtonDown;
                break;
            case 180:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 181:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 182:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 183:
                ((Grid)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                ((UIElement)(target)).MouseEnter += this.Grid_MouseEnter;

                ((UIElement)(target)).MouseLeave += this.Grid_MouseLeave;

                break;
            case 184:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 185:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 186:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 187:
                ((UIElement)(target)).MouseLeftButtonDown += this.ContactInfo_MouseLeftButtonDown;
                break;
            case 188:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;

                ((UIElement)(target)).MouseEnter += this.Border_MouseEnter;

                break;
            case 189:
                ((UIElement)(target)).MouseLeftButtonDown += this.Border_MouseLeftButtonDown;
                break;
            case 190:
                ((System.Windows.Controls.Primitives.ButtonBase)(target)).Click += this.ButtonFeedback_Click;
                break;
            case 191:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 192:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 193:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 194:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 195:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 196:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 197:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 198:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 199:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 200:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 201:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 202:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 203:
                ((UIElement)(target)).MouseDown += this.AddCalendar_Click;
                break;
            case 204:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 205:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 206:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 207:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 208:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 209:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 210:
                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening;

                break;
            case 211:
                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Checked += this.CheckBox_Checked;

                ((System.Windows.Controls.Primitives.ToggleButton)(target)).Unchecked += this.CheckBox_Unchecked;

                break;
            case 212:
                ((UIElement)(target)).MouseDown += this.Thumb_MouseLeftButtonDown;
                break;
            case 213:
                ((UIElement)(target)).MouseLeftButtonDown += this.TextBlock_MouseLeftButtonDown;
                break;
            case 214:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 215:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 216:
                ((UIElement)(target)).MouseDown += this.Message_click;
                break;
            case 224:
                ((UIElement)(target)).MouseLeftButtonDown += this.ListMember_MouseLeftButtonDown;
                break;
            case 242:
                ((UIElement)(target)).MouseLeftButtonDown += this.ChatHistory_MouseLeftButtonDown;
                break;
            case 244:
                EventSetter eventSetter = new System.Windows.EventSetter();
                eventSetter.Event = Control.PreviewMouseDownEvent;
                eventSetter.Handler = new MouseButtonEventHandler(this.ListViewItem_PreviewMouseDown);
                ((System.Windows.Style)(target)).Setters.Add(eventSetter);
                eventSetter = new System.Windows.EventSetter();
                eventSetter.Event = Control.PreviewMouseUpEvent;
                eventSetter.Handler = new MouseButtonEventHandler(this.ListViewItem_PreviewMouseUp);
                ((System.Windows.Style)(target)).Setters.Add(eventSetter);
                eventSetter = new System.Windows.EventSetter();
                eventSetter.Event = Control.MouseEnterEvent;
                eventSetter.Handler = new MouseEventHandler(this.ListViewItem_MouseEnter);
                ((System.Windows.Style)(target)).Setters.Add(eventSetter);
                eventSetter = new System.Windows.EventSetter();
                eventSetter.Event = Control.MouseDoubleClickEvent;
                eventSetter.Handler = new MouseButtonEventHandler(this.ListViewItem_MouseDoubleClick);
                ((System.Windows.Style)(target)).Setters.Add(eventSetter);
                break;
            case 247:
                ((UIElement)(target)).MouseDown += this.Pin_Click;
                break;
            case 248:
                ((UIElement)(target)).MouseDown += this.PinDelete_Click;
                break;
            case 261:
                ((UIElement)(target)).MouseLeftButtonUp += this.Image_MouseLeftButtonUp;
                break;
            case 295:
                ((UIElement)(target)).MouseLeftButtonDown += this.Grid_MouseDown;

                ((System.Windows.FrameworkElement)(target)).ContextMenuOpening += this.Grid_ContextMenuOpening_1;

                break;
            }
        }
    }
}
