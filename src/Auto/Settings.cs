using System;
using System.Runtime.CompilerServices;
using System.Security.Policy;
using System.Timers;
using System.Web;
using System.Web.Configuration;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;
using Xceed.Wpf.DataGrid;
using MessageBox = System.Windows.MessageBox;

namespace ArticleRatings.Auto
{
    /// <summary>
    /// Per-user schedule for automatic downloads. PeriodMinutes of zero or less turns it off;
    /// PeriodStart is a local time of day that downloads are aligned to.
    /// </summary>
    class Settings
    {
        public TimeSpan PeriodStart { get; set; }
        public int PeriodMinutes { get; set; }

        public Settings()
        {
        }
    }
}
