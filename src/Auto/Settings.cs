/*
 * Per-user schedule read by Controller.IsTime: anchor time and period in minutes.
 */
using System;

namespace ArticleRatings.Auto
{
    class Settings
    {
        public TimeSpan PeriodStart { get; set; }
        public int PeriodMinutes { get; set; }

        public Settings()
        {
        }
    }
}
