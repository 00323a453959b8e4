/*
 * Backs the version page. It shows the running client version, asks the account service whether a
 * newer version exists, and opens the privacy policy or the official website in the browser. The
 * constructor builds TextVersion from the executable's file version and records the download
 * address and logo name. It also starts the asynchronous check in LoadVersionPage, which sets
 * ShowUpdate and TextNeedUpdate from the reply status. ItemClickCommand picks a site by index and
 * appends a two-letter language code to its address.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using LorraRex.Api.Account;
using LorraRex.Command;
using LorraRex.DB;
using LorraRex.Data;
using LorraRex.Util;
using TalleraServiceUtil = LorraRex.Util.ResourceKeys;

namespace LorraRex.ViewModel
{
    class SettingVersionViewModel : BindableBase
    {
        public SettingVersionViewModel()
        {
            LanguageUtil.SetLanguage();
            TextVersion = Application.Current.Resources[TalleraServiceUtil.VERSION].ToString()+getClientVer();
            LoadVersionPage();
            ItemClickCommand = new SimpleCommand(OnItemClick);
            DownloadUrl = ServerConstant.GetOfficialWebDomain();
            EmptyLogo = AppUtil.GetAppIconName();
        }

        public string getClientVer()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(assembly.Location);

            string vern = info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart + (info.ProductPrivatePart > 0 ? "." + info.ProductPrivatePart : "");

            return vern;
        }

        private void LoadVersionPage()
        {
            // The error callback does nothing, so after a failed check ShowUpdate stays false and
            // TextNeedUpdate stays empty.
            AccountManager.GetInstance().CheckVersionV4(data =>
            {
                int status = CommonUtil.GetCurrentVersionStatus(data.ToString());
                // GetCurrentVersionStatus: 503 already the latest, 501 no readable answer
                if (status == 503 || status == 501)
                {
                    ShowUpdate = false;
                    TextNeedUpdate = Application.Current.Resources[LanguageUtil.ALREADY_LAST_VERSION].ToString();
                }
                else
                {
                    // Any other status, including one not listed, is treated as a newer version
                    // being available.
                    ShowUpdate = true;
                    TextNeedUpdate = Application.Current.Resources[TalleraServiceUtil.NEW_VERSION].ToString();
                }

            }, e => { });
        }

        private bool showUpdate = false;
        /// <summary>
        /// Unlike the privacy page, these setters notify only when the value actually changes.
        /// </summary>
        public bool ShowUpdate
        {
            get => showUpdate;
            set
            {
                if (showUpdate != value)
                {
                    showUpdate = value;
                    OnPropertyChanged(nameof(ShowUpdate));
                }
            }
        }

        private string textVersion = "";
        public string TextVersion
        {
            get => textVersion;
            set
            {
                if (textVersion != value)
                {
                    textVersion = value;
                    OnPropertyChanged(nameof(TextVersion));
                }
            }
        }

        private string textNeedUpdate = "";
        public string TextNeedUpdate
        {
            get => textNeedUpdate;
            set
            {
                if (textNeedUpdate != value)
                {
                    textNeedUpdate = value;
                    OnPropertyChanged(nameof(TextNeedUpdate));
                }
            }
        }

        private string versionPage = "";
        public string VersionPage
        {
            get => versionPage;
            set
            {
                if (versionPage != value)
                {
                    versionPage = value;
                    OnPropertyChanged(nameof(VersionPage));
                }
            }
        }

        private string downloadUrl = "";
        public string DownloadUrl
        {
            get => downloadUrl;
            set
            {
                if (downloadUrl != value)
                {
                    downloadUrl = value;
                    OnPropertyChanged(nameof(DownloadUrl));
                }
            }
        }

        private void OnItemClick(object value)
        {
            // Any failure, such as a non-numeric parameter or a failed launch, is swallowed and
            // nothing is shown.
            try
            {
                // Only English maps to "en", and every other language falls back to "zh".
                string language = LanguageUtil.GetLanguage();
                switch (language)
                {
                    case LanguageUtil.LANGUAGE_ENGLISH:
                        language = "en";
                        break;
                    default:
                        language = "zh";
                        break;
                }

                // Index 0 opens the privacy policy, index 1 opens the official site, and any other
                // index does nothing. Example: English with index 1 opens the official domain
                // followed by "en".
                int nIndex = int.Parse(value.ToString());
                if (nIndex == 0)
                {
                    var privacyPolicyDomain = ServerConstant.GetPrivacyPolicyDomain() + language;
                    // UseShellExecute lets the operating system open the address in the default
                    // browser, since .NET Core defaults it to false.
                    Process.Start(new ProcessStartInfo(privacyPolicyDomain) { UseShellExecute = true });

                }
                else if (nIndex == 1)
                {
                    var webDomain = ServerConstant.GetOfficialWebDomain() + language;
                    Process.Start(new ProcessStartInfo(webDomain) { UseShellExecute = true });
                }
            }
            catch (Exception)
            {

            }
        }

        public ICommand ItemClickCommand { get; set; }

        public string EmptyLogo { get; set; }
    }

}
