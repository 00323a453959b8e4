/*
 * Holds the state of an export-history form that offers either the whole history or a date range.
 * Turning on TypeAll or TypeRange adjusts EnabledExport and IconCalendarEnabled. StartDate and
 * EndDate rebuild RangeText, and the RangeText setter can turn export back on. The two dates raise
 * no change notice of their own; they only notify through RangeText.
 */
using System;
using System.Runtime.Intrinsics.Arm;
using LorraRex.Util;
using log4net;

namespace LorraRex.ViewModel
{
    internal class ExportHistoryViewModel : BindableBase
    {
        private DateTime startDate;
        private DateTime endDate;
        private bool typeAll = true;
        private bool typeRange = false;
        private string rangeText = "";
        private bool enabledExport = true;
        private bool iconCalendarEnabled = false;

        public ExportHistoryViewModel() 
        {
            LanguageUtil.SetLanguage();
        }

        /// <summary>
        /// Turning this on enables export and disables the calendar icon. Turning it off changes
        /// only this flag, and TypeRange is not cleared here.
        /// </summary>
        public bool TypeAll
        {
            get { return typeAll; }
            set
            {
                if (typeAll != value)
                {
                    typeAll = value;
                    if (value)
                    {
                        EnabledExport = value;
                        IconCalendarEnabled = false;
                    }
                    
                    OnPropertyChanged(nameof(TypeAll));
                }
            }
        }

        /// <summary>
        /// Turning this on enables export only once a range exists, so an empty RangeText keeps
        /// export off until a date is set.
        /// </summary>
        public bool TypeRange
        {
            get { return typeRange; }
            set
            {
                if (typeRange != value)
                {
                    typeRange = value;
                    if (value)
                    {
                        EnabledExport = RangeText == "" ? false : true;
                        IconCalendarEnabled = true;
                    }
                        
                    OnPropertyChanged(nameof(TypeRange));
                }
            }
        }

        public DateTime StartDate
        {
            get { return startDate; }
            set
            {
                if (startDate != value)
                {
                    startDate = value;
                    // Both ends are formatted as yyyy.MM.dd and joined by " ~ ". If only StartDate
                    // has been set, the end shows DateTime's default value.
                    RangeText = StartDate.ToString("yyyy.MM.dd") + " ~ " + EndDate.ToString("yyyy.MM.dd");
                }
            }
        }

        public DateTime EndDate
        {
            get { return endDate; }
            set
            {
                if (endDate != value)
                {
                    endDate = value;
                    RangeText = StartDate.ToString("yyyy.MM.dd") + " ~ " + EndDate.ToString("yyyy.MM.dd");
                }
            }
        }

        public string RangeText
        {
            get { return rangeText; }
            set
            {
                if (rangeText != value)
                {
                    rangeText = value;
                    // Any non-empty text enables export; setting it to empty never disables it.
                    if (value != "")
                        EnabledExport = true;
                    OnPropertyChanged(nameof(RangeText));
                }
            }
        }

        public bool EnabledExport
        {
            get { return enabledExport; }
            set
            {
                if (enabledExport != value)
                {
                    enabledExport = value;

                    OnPropertyChanged(nameof(EnabledExport));
                }
            }
        }

        public bool IconCalendarEnabled
        {
            get { return iconCalendarEnabled; }
            set
            {
                if (iconCalendarEnabled != value)
                {
                    iconCalendarEnabled = value;

                    OnPropertyChanged(nameof(IconCalendarEnabled));
                }
            }
        }
    }
}
