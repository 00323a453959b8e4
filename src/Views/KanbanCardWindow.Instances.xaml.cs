/*
 * Keeps one static map, shared by every KanbanCardWindow in the process, that looks up a window
 * instance by a long key.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Nodes;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Windows.Markup;
using System.Windows.Media;
using LorraRex.DB.Data;
using LorraRex.Util;
using LorraRex.ViewModel;
using WindowsFormsPoint = System.Drawing.Point;
using WindowsFormsTextBox = System.Windows.Forms.TextBox;
using CommunityToolkit.Mvvm.Messaging;
using LorraRex.DB;
using Microsoft.Toolkit.Uwp.Notifications;
using Google.Apis.Calendar.v3.Data;
using System.Windows.Media.Animation;
using System.Text.Json;
using System.Security.Policy;
using System.Web;
using System.Printing;
using Microsoft.Win32;
using System.Net.Http;
using System.Security.Authentication;

namespace LorraRex.Views
{
    public partial class KanbanCardWindow : Window, IDisposable, IRecipient<MyAtSignAction>
    {
        /// <summary>
        /// The map is static, so it lives as long as the application. A window stays referenced
        /// here until its entry is removed, even after it closes. A plain Dictionary expects access
        /// from a single thread, such as the WPF UI thread.
        /// </summary>
        private static Dictionary<long, KanbanCardWindow> instanceMap = new Dictionary<long, KanbanCardWindow>();
    }
}
