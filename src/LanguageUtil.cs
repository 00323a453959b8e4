/*
 * Works out the UI language code from the saved LanguageSetting. On first run, when that setting
 * is empty, it derives the code from the current culture and saves it. SetLanguage loads the
 * matching XAML string dictionary from the Languages folder beside the executable and merges it
 * into the application's resources. It keeps that dictionary in a static field. GetString then
 * reads keys from those resources, and the other methods turn the code into a server code or a
 * display name.
 */
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Effects;

namespace LorraRex;

public class LanguageUtil
{
    /// <summary>
    /// These two constants build the dictionary path. With code "En" it becomes BaseDirectory +
    /// "Languages/StringResource_En.xaml".
    /// </summary>
    private const string RES_FILE_NAME = "StringResource";
    private const string LANG_FOLDER = "Languages";

    // GetLanguage()の値
    public const string LANGUAGE_KOREA = "Ko";
    public const string LANGUAGE_JAPAN = "Ja";
    public const string LANGUAGE_ENGLISH = "En";
    // スタンプの情報の言語ごとのキー
    public const string KOREA = "ko";
    public const string JAPAN = "ja";

    // 画面の文字列(言語の辞書のキー)
    public const string SEKISHIMEDIATITLE_LABEL = "SEKISHIMEDIATITLE_LABEL";
    public const string BUTTON_SEND = "BUTTON_SEND";
    public const string BUTTON_CANCEL = "BUTTON_CANCEL";
    public const string MP_PREVENT_SEARCH_TITLE = "MP_PREVENT_SEARCH_TITLE";
    public const string MP_PREVENT_SEARCH_DESC = "MP_PREVENT_SEARCH_DESC";
    public const string ALREADY_LAST_VERSION = "ALREADY_LAST_VERSION";

    private static string lastLanguage = "";
    /// <summary>
    /// Holds the dictionary most recently loaded by SetLanguage, and stays null until a file has
    /// been found and parsed.
    /// </summary>
    private static ResourceDictionary resourceDictionary;

    public static void SetLanguage()
    {
        string currentLangString = LorraRex.Properties.Settings.Default.LanguageSetting;

        // An empty setting is treated as first run. Example: "ko-KR" gives "Ko", "zh-CN" gives
        // "Cn" and "en-US" gives "En", while any other culture, such as "ja-JP" or "en-GB", falls
        // back to "Ko".
        if (currentLangString == null || currentLangString == string.Empty)
        {
            var cultureInfo = CultureInfo.CurrentCulture;
            var langCode = "Ko";
            switch (cultureInfo.Name)
            {
                case "ko-KR":
                    langCode = "Ko";
                    break;
                case "zh-CN":
                    langCode = "Cn";
                    break;
                case "en-US":
                    langCode = "En";
                    break;
            }
            // Saving the derived code means later calls read it straight from the setting instead
            // of looking at the culture again.
            LorraRex.Properties.Settings.Default.LanguageSetting = langCode;
            LorraRex.Properties.Settings.Default.Save();
            currentLangString = langCode;
        }

        if (lastLanguage == currentLangString && resourceDictionary != null)
        {
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            return;
        }
        
        String path = String.Format("{0}{1}/{2}_{3}.xaml", AppDomain.CurrentDomain.BaseDirectory, LANG_FOLDER, RES_FILE_NAME, currentLangString);
        // If no file exists for the code, nothing is merged and GetString returns its defaults.
        if (File.Exists(path))
        {
            StreamReader sr = new StreamReader(path);
            
            // The root element of the XAML must be a ResourceDictionary for the cast to succeed.
            resourceDictionary = XamlReader.Load(sr.BaseStream) as ResourceDictionary;
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
        }
    }

    public static string GetLanguage()
    {
        string currentLangString = LorraRex.Properties.Settings.Default.LanguageSetting;

        // This is the same first-run fallback as in SetLanguage, so whichever method runs first
        // writes and saves the setting.
        if (currentLangString == null || currentLangString == string.Empty)
        {
            var cultureInfo = CultureInfo.CurrentCulture;
            var langCode = "Ko";
            switch (cultureInfo.Name)
            {
                case "ko-KR":
                    langCode = "Ko";
                    break;
                case "zh-CN":
                    langCode = "Cn";
                    break;
                case "en-US":
                    langCode = "En";
                    break;
            }
            LorraRex.Properties.Settings.Default.LanguageSetting = langCode;
            LorraRex.Properties.Settings.Default.Save();
            currentLangString = langCode;
        }
        return currentLangString;
    }

    public static string GetServerLanguage()
    {
        string result;

        var curLang = GetLanguage(); 
        // Any code other than Ko, Cn or En, including "Ja", is sent to the server as "en".
        switch (curLang)
        {
            case "Ko":
                result = "ko";
                break;
            case "Cn":
                result = "cn";
                break;
            case "En":
                result = "en";
                break;
            default:
                result = "en";
                break;
        }
        return result;
    }

    // 辞書の文字列(キーがなければ既定の文字列)
    public static string GetString(string key, string defaultText = "")
    {
        // The lookup also searches merged dictionaries. A null Application.Current, a missing key
        // or a non-string value each yield defaultText.
        return System.Windows.Application.Current?.Resources[key] as string ?? defaultText;
    }

    // 今の言語の名前(表示用)
    public static string getLanguageStr()
    {
        // Only Ko, Cn and Ja get their own names; En and any other code show "English".
        switch (GetLanguage())
        {
            case "Ko":
                return "한국어";
            case "Cn":
                return "中文";
            case "Ja":
                return "日本語";
            default:
                return "English";
        }
    }
}
