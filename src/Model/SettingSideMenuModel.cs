/*
 * Holds two settable values for a settings side menu: an integer current function starting at 0,
 * and an about flag starting false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace LorraRex.Model
{
    class SettingSideMenuModel
    {
        private int currentFunction = 0;
        private bool showAbout = false;
        public bool ShowAbout { get => showAbout; set => showAbout = value; }
        public int CurrentFunction { get => currentFunction; set => currentFunction = value; }
    }
}
