/*
 * Shows a captcha image requested on construction, then sends the typed code with a contact search
 * when OK or Enter is pressed. GetCaptcha's callback decodes the base64 picture, stores the
 * captcha id in the view model and passes the image to the UI thread. If the image can't be
 * decoded, an error dialog is shown and the window closes with false. The search result is written
 * into the JsonObject the caller passed in, and the window closes with true. The busy flag allows
 * only one search request at a time.
 */
using LorraRex.Api.Account;
using LorraRex.Data;
using LorraRex.DB;
using LorraRex.Util;
using LorraRex.ViewModel;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using TrWord = LorraRex.Util.ResourceKeys;

namespace LorraRex
{
  /// <summary>
  /// VerifyCodeWindow.xaml 的互動邏輯
  /// </summary>
  public partial class VerifyCodeWindow : Window
  {
    #region UI元件
    private VerifyCodeWindowViewModel viewModel = null;
    /// <summary>
    /// Compared with TrWord.Recent to choose between searching by ID and searching by mobile.
    /// </summary>
    private string From = string.Empty;
    private string AccountName = string.Empty;
    private string SearchText = string.Empty;
    /// <summary>
    /// A search request is sent only when this equals VERIFY_MODE_SEARCH.
    /// </summary>
    private string Mode = string.Empty;
    #endregion

    #region DATA
    /// <summary>
    /// The caller's object, which receives the outcome under KEY_CODE or MESSAGE; the caller must
    /// read it to tell the outcomes apart.
    /// </summary>
    private JsonObject Response;
    private bool busy = false;
    #endregion

    public VerifyCodeWindow(JsonObject jObject, string accountName, string from, string searchText, string mode)
    {
      LanguageUtil.SetLanguage();
      this.InitializeComponent();
      viewModel = new VerifyCodeWindowViewModel();
      this.DataContext = viewModel;

      From = from;
      AccountName = accountName;
      GetVerifyCode();
      Response = jObject;
      SearchText = searchText;
      Mode = mode;
    }

    /// <summary>
    /// HMACSHA256加密                  
    /// 返回小写结果(小写)                 
    /// </summary>                 
    /// <param name="message">待加密字符</param>                 
    /// <param name="key">密鑰</param> 
    private static string HMACSHA256(string message, string key)
    {
      // Key and message are taken as UTF-8 bytes; BitConverter.ToString joins the digest bytes
      // with separators, which the Replace strips before lowercasing.
      UTF8Encoding encoding = new UTF8Encoding();
      byte[] keyByte = encoding.GetBytes(key);
      byte[] messageBytes = encoding.GetBytes(message);
      using (var hmacsha256 = new HMACSHA256(keyByte))
      {
        byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
        return BitConverter.ToString(hashmessage).Replace(LorraRex.Util.Constants.MINUS, string.Empty).ToLower();
      }
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
      if (e.Key == Key.Escape)
      {
        Close();
      }
    }

    /// <summary>
    /// Focus goes to the code box only once the window has rendered; any failure is ignored.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
      try
      {
        InputText.Focus();
      }
      catch
      {
      }
    }

    /// <summary>
    /// 取得驗證碼
    /// </summary>
    private void GetVerifyCode()
    {
      // The request is signed with an HMAC over timestamp, API path and a fresh request id, keyed
      // by the client version; reqid, ts and the signature are all passed to GetCaptcha.
      string reqid = Guid.NewGuid().ToString();
      string ts = TimeUtil.GetCurrentMilliseconds().ToString();
      string secureString = HMACSHA256(ts + "/p/siginfo.api" + reqid, LorraRex.Api.Account.AccountManager.getClient_ver());
      AccountManager.GetInstance().GetCaptcha((data) =>
      {
        JsonObject o = data as JsonObject;
        string capPic = o[LorraRex.Util.Constants.CAPTCHA_PICTURE].ToString();
        // The id is kept so btnOK_Click can send it with the user's answer.
        viewModel.CaptchaId = o[LorraRex.Util.Constants.CAPTCHA_ID].ToString();
        BitmapImage img = Base64ToImage(capPic);

        // Base64ToImage returns null when the bytes can't be decoded as an image.
        if (img != null)
        {
          DispatcherUtil.BeginInvoke(() =>
          {
            viewModel.ImgCode = img;
          });
        }
        else
        {
          // the answer comes on a worker thread: the dialog and this window belong to the UI thread
          DispatcherUtil.BeginInvoke(() =>
          {
          Window win = new ServerErrorDialog(true)
          {
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Sub2 = TrWord.FailedToGetVerificationCodeAndContactCustomerService
          };
          win.Owner = DialogUtil.FindOwnerWindow(this);
          win.ShowDialog();
          DialogResult = false;
          this.Close();
          });
        }
      },
          (error) =>
          {
          }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), reqid, ts, secureString);
    }

    private void btnOK_Click(object sender, RoutedEventArgs e)
    {
      if (busy)
      {
        return;
      }

      // Cleared again in the success callback, on both the handled and the logged paths.
      busy = true;
      if (Mode == LorraRex.Util.Constants.VERIFY_MODE_SEARCH)
      {
        String mobile = string.Empty;
        if (From == TrWord.Recent)
        {
          mobile = LorraRex.Util.Constants.SEARCH_TYPE_ID;
        }
        else
        {
          mobile = LorraRex.Util.Constants.SEARCH_TYPE_MOBILE;
        }
        AccountManager.GetInstance().GetSearchContactV4((data) =>
        {
          DispatcherUtil.BeginInvoke(() =>
          {
            try
            {
              JsonObject SearchResponse = data as JsonObject;
              int iCode = int.Parse(SearchResponse[LorraRex.Util.Constants.KEY_CODE].ToString());
              // Code 1 stores the whole search response; code 74 shows a user-info error and keeps
              // the window open for another try; any other code is stored under MESSAGE and closes
              // the window.
              if (iCode == 1)
              {
                Response.Add(LorraRex.Util.Constants.KEY_CODE, SearchResponse);
                this.DialogResult = true;
                this.Close();
              }
              else if (iCode == 74)
              {
                Window win = new SingleCustomDialog
                {
                  Title = Application.Current.Resources[TrWord.Search].ToString(),
                  WindowStartupLocation = WindowStartupLocation.CenterOwner,
                  Text = string.Format(Application.Current.Resources[TrWord.GetUserInfoError].ToString(), LorraRex.Util.Constants.SEARCH_TYPE_MOBILE)
                };
                win.Owner = DialogUtil.FindOwnerWindow(this);
                win.ShowDialog();
              }
              else
              {
                Response.Add(LorraRex.Mqtt.MessageKeyConstant.MESSAGE, iCode);
                this.DialogResult = true;
                this.Close();
              }
              busy = false;
            }
            catch (Exception ex)
            {
              LogUtil.GetInstance().Debug(typeof(VerifyCodeWindow), "ppp - " + ex.Message);
              busy = false;
            }
            
          });
        },
              (error) =>
              {
                // A failed request also closes with true, storing only the error message.
                DispatcherUtil.BeginInvoke(() =>
                {
                  Response.Add(LorraRex.Mqtt.MessageKeyConstant.MESSAGE, error.Message);
                  this.DialogResult = true;
                  this.Close();
                });
              }, DataManager.GetInstance().GetAccount(), DataManager.GetInstance().GetSetting(SettingKeys.Token), mobile, SearchText, viewModel.CaptchaId, viewModel.InputText);
      }
    }

    private void btnClose_MouseLeftButtonDown(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
      this.Close();
    }

    private void btnClose_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = false;
      this.Close();
    }

    /// <summary>
    /// CacheOption OnLoad decodes the whole picture in EndInit, before the stream is disposed.
    /// Freeze makes the image usable from the UI thread, though it is built on the callback's
    /// thread. The picture is decoded to 364 by 60 pixels.
    /// </summary>
    public BitmapImage Base64ToImage(string base64String)
    {
      byte[] bytes = Convert.FromBase64String(base64String);
      BitmapImage _image = new BitmapImage();
      try
      {
        using (MemoryStream memoryStream = new MemoryStream(bytes))
        {
          memoryStream.Position = 0;
          _image.BeginInit();
          _image.CacheOption = BitmapCacheOption.OnLoad;
          _image.StreamSource = memoryStream;
          _image.DecodePixelHeight = 60;
          _image.DecodePixelWidth = 364;
          _image.EndInit();
          _image.Freeze();
        }
      }
      catch (Exception)
      {
        LogUtil.GetInstance().Error(typeof(VerifyCodeWindow), "Base64ToImage Failed");
        return null;
      }
      return _image;
    }

    private void InputText_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Enter submits only when some code has been typed; btnOK_Click is called with null
      // arguments because it doesn't read them.
      if (!(viewModel.InputText.Length > 0))
      {
        return;
      }

      if (e.Key == Key.Enter)
      {
        this.btnOK_Click(null, null);
      }
    }
  }
}
