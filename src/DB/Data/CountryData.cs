/*
 * Represents one row of a country dial-code list for data binding. The constructor turns a numeric
 * row type into three flags and prefixes the dial code. Each setter raises PropertyChanged only
 * when the value actually changes, so bound views are not refreshed for repeated values.
 */
using System.ComponentModel;

namespace LorraRex.DB.Data;
public class CountryData : INotifyPropertyChanged
{
    #region 속성정의
    private string dialCode;
    private string countryName;
    private bool isCountryData;
    private bool isMajorTitle;
    private bool isCharTitle;


    #endregion

    #region 기본 이벤트 
    public event PropertyChangedEventHandler PropertyChanged;

    /// <summary>
    /// The null-conditional call makes this a no-op when nobody has subscribed, which is always the
    /// case while the constructor assigns the properties.
    /// </summary>
    public void NotifyPropertyChanged(string propName)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propName));
    }
    #endregion
    /// <summary>
    /// type : CountryData = 0
    ///        Title       = 1
    ///        Char        = 2
    /// </summary>
    public string DialCode { get => dialCode;
        set { 
            if(dialCode != value) { 
                dialCode = value;
                NotifyPropertyChanged("DialCode");
            }
        }
    }

    public string CountryName { get => countryName;
        set { 
            if(countryName != value) {
                countryName = value;
                NotifyPropertyChanged("CountryName");
            }
        }
    }

    public bool IsCountryData
    {
        get => isCountryData; set
        {
            if (isCountryData != value)
            {
                isCountryData = value;
                NotifyPropertyChanged("IsCountryData");
            }
        }
    }

    public bool IsMajorTitle
    {
        get => isMajorTitle; set
        {
            if (isMajorTitle != value)
            {
                isMajorTitle = value;
                NotifyPropertyChanged("IsMajorTitle");
            }
        }
    }

    public bool IsCharTitle
    {
        get => isCharTitle; set
        {
            if (isCharTitle != value)
            {
                isCharTitle = value;
                NotifyPropertyChanged("IsCharTitle");
            }
        }
    }

    public CountryData(int type, string dial_code, string name) {
        // Exactly one flag becomes true for types 0, 1 and 2; any other type leaves all three
        // false.
        this.IsCountryData = type == 0;
        this.IsMajorTitle = type == 1;
        this.IsCharTitle = type == 2;
        // Title rows get the prefix too; dial_code "82" becomes "+82", and a null dial_code
        // becomes "+".
        this.DialCode = "+"+dial_code;
        this.CountryName = name;
    }
}
