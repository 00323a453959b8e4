using System.Windows.Media.Imaging;
using LorraRex.Util;

namespace LorraRex.ViewModel
{
    /// <summary>
    /// The captcha window: the captcha image, its id and the code typed in.
    /// </summary>
    public class VerifyCodeWindowViewModel : BindableBase
    {
        private BitmapImage imgCode = null;
        private string inputText = "";

        public string CaptchaId { get; set; } = "";

        public BitmapImage ImgCode { get => imgCode; set => SetProperty(ref imgCode, value); }

        public string InputText { get => inputText; set => SetProperty(ref inputText, value); }
    }
}
