/*
 * Shows a modal progress bar that tracks a current amount against a total fixed at construction,
 * ending with a true result on completion or false when the user closes it.
 */
using System;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;

namespace LorraRex
{
    /// <summary>
    /// LoadingDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class LoadingDialog : Window
    {
        /// <summary>
        /// Total
        /// </summary>
        private double TotalRate = 0;
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public LoadingDialog(double totRate)
        {
            LanguageUtil.SetLanguage();
            InitializeComponent();
            TotalRate=totRate;
            pb.Maximum = 100;
            pb.Minimum = 0;
            pb.Value = 0;
        }
        /// <summary>
        /// Rate Set Function
        /// </summary>
        /// <param name="nowRate"></param>
        public void SetRate(double nowRate)
        {
            // Only an exact match closes the dialog, and setting DialogResult needs the window to
            // have been opened with ShowDialog.
            if (nowRate==TotalRate)
            {
                this.DialogResult = true;
                this.Close();
            }
            else
            {
                // For example, 1 of 3 gives 0.333, which rounds to 0.33 and shows as 33 on the 0
                // to 100 bar.
                pb.Value = Math.Round((nowRate / TotalRate),2)*100;
            }
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = false;
            this.Close();
        }
    }
}
