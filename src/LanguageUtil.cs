using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Effects;

public class LanguageUtil
{
    private const string RES_FILE_NAME = "StringResource";
    private const string LANG_FOLDER = "Languages";

    private static string lastLanguage = "";
    private static ResourceDictionary resourceDictionary = null;

    public static void SetLanguage()
    {
        string currentLangString = LorraRex.Properties.Settings.Default.LanguageSetting;

        if (currentLangString == null || currentLangString == string.Empty)
        {
            var cultureInfo = CultureInfo.CurrentCulture;
            var langCode = "Ko";
            switch (cultureInfo.Name)
            {
                case "ko-KR":
                    langCode = "Ko";
                    break;
                case "zh-cn":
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

        if (lastLanguage == currentLangString && resourceDictionary != null)
        {
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
            return;
        }
        
        String path = String.Format("{0}{1}/{2}_{3}.xaml", AppDomain.CurrentDomain.BaseDirectory, LANG_FOLDER, RES_FILE_NAME, currentLangString);
        if (File.Exists(path))
        {
            StreamReader sr = new StreamReader(path);
            
            resourceDictionary = XamlReader.Load(sr.BaseStream) as ResourceDictionary;
            System.Windows.Application.Current.Resources.MergedDictionaries.Add(resourceDictionary);
        }
    }

    public static string GetLanguage()
    {
        string currentLangString = LorraRex.Properties.Settings.Default.LanguageSetting;

        if (currentLangString == null || currentLangString == string.Empty)
        {
            var cultureInfo = CultureInfo.CurrentCulture;
            var langCode = "Ko";
            switch (cultureInfo.Name)
            {
                case "ko-KR":
                    langCode = "Ko";
                    break;
                case "zh-cn":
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
}
