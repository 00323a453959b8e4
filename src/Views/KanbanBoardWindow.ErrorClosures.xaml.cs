/*
 * Both nested classes handle a failure the same way: they log the exception's message and stack
 * trace with the kanban id, board id and filter type drawn from held state, then show a service
 * error dialog passing false.
 */
using LetsCalendar.Jira;
using CefSharp;
using System.Diagnostics;
using LorraRex.Util;
using System;
using System.Net.Http;
using LorraRex.Views;
using LorraRex.Models;
using LorraRex.FilterTasks;
using System.Net.Http.Headers;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex.Views
{
    /// <summary>
    /// KanbanBoardWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class KanbanBoardWindow : Window
    {
        private sealed partial class wy
        {
            internal void fxl()
            {
                // Format arguments run in this order: message, stack trace, kanbanId, BoardId,
                // FilterType.
                LorraRex.Util.LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(__Internals.dbzi.ro9grkz0("", "", 5, 40), e.Message, e.StackTrace, fxk.fxg.kanbanId, fxk.fxg.kanban.BoardId, fxk.fxg.fxb.FilterType));
                fxk.fxg.fxb.ShowServiceErrorDialog(__Internals.dbzi.ro9grkz0("", "", 2, 11), false);
            }
        }

        private sealed class ExportErrorReport
        {
            /// <summary>
            /// Report dereferences state, state.kanban and state.fxb without checks, so all must be
            /// set before it is called.
            /// </summary>
            public wv state;

            public System.Exception e;

            internal void Report()
            {
                // Same format and argument order as fxl, but read directly from state.
                LorraRex.Util.LogUtil.GetInstance().Error(typeof(KanbanBoardWindow), string.Format(__Internals.dbzi.ro9grkz0("", "", 5, 40), e.Message, e.StackTrace, state.kanbanId, state.kanban.BoardId, state.fxb.FilterType));
                state.fxb.ShowServiceErrorDialog(__Internals.dbzi.ro9grkz0("", "", 2, 11), false);
            }
        }
    }
}
