/*
 * Part of the board window class, holding a static lookup table of windows by string key.
 */
using System.Collections.Generic;

namespace LorraRex.Views
{
    public partial class KanbanBoardWindow
    {
        /// <summary>
        /// Static, so every window shares this one map, which starts empty.
        /// </summary>
        private static Dictionary<string, KanbanBoardWindow> instanceMap = new();
    }
}
