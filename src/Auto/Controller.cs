/*
 * Schedules automatic stats downloads: a 500 ms timer checks each registered user against their
 * schedule and queues due users, and one background thread drains that queue, calling
 * Downloads.GetStats for each. The static constructor starts both on first use of the class, and
 * nothing is queued until Init supplies the users. The timer callback and the thread share
 * DownloadUsers under DownloadsLock, and ThreadEvent wakes the thread.
 */
using System;
using System.Collections.Generic;

namespace ArticleRatings.Auto
{
    static class Controller
    {
        private static Users Users = null;
        private static System.Threading.Timer Timer = null;
        private static System.Threading.Thread Thread = null;
        private static System.Threading.AutoResetEvent ThreadEvent = new System.Threading.AutoResetEvent(false);
        private static List<User> DownloadUsers = new List<User>();
        private static object DownloadsLock = new object();

        static Controller()
        {
            Thread = new System.Threading.Thread(Downloader);
            Thread.IsBackground = true;
            Thread.Start();
            Timer = new System.Threading.Timer(TimerTick, null, 0, 500);
        }

        public static void Init(Users users)
        {
            Users = users;
        }

        private static void TimerTick(object state)
        {
            if (Users == null) return;
            foreach (User u in Users.Values)
            {
                if (u.Id <= 0) continue;
                if (!IsTime(u)) continue;

                lock (DownloadsLock)
                {
                    // A user stays in the list while being downloaded, so repeated ticks do not
                    // queue them again.
                    if (DownloadUsers.Contains(u)) continue;
                    DownloadUsers.Add(u);
                    ThreadEvent.Set();
                }
            }
        }

        private static void Downloader()
        {
            while (true)
            {
                ThreadEvent.WaitOne();

                while (true)
                {
                    User user = null;
                    lock (DownloadsLock)
                    {
                        // The head is read but not removed here; removing it only after the
                        // download keeps it visible to the duplicate check.
                        if (DownloadUsers.Count > 0) user = DownloadUsers[0];
                    }
                    if (user == null) break;
                    // Failures are discarded so the thread keeps serving the queue and the user is
                    // still dequeued.
                    try
                    {
                        Downloads.GetStats(user, true);
                    }
                    catch
                    {
                    }
                    lock (DownloadsLock)
                    {
                        DownloadUsers.RemoveAll(u => u.Id == user.Id);
                    }
                }
            }
        }

        private static bool IsTime(User user)
        {
            Settings s = user.AutoSettings;
            if (s == null) return false;
            if (s.PeriodMinutes <= 0) return false;
            TimeSpan p = s.PeriodStart;
            TimeSpan c = DateTime.Now.TimeOfDay;
            // Example: start 08:00, period 30, now 09:30:20 gives 90 minutes, a multiple of 30, so
            // the user is due; the 3-minute gap below stops the many ticks within that minute from
            // queueing again.
            TimeSpan ts = c >= p ? c - p : p - c;
            int m = (int)ts.TotalMinutes;
            if (m % s.PeriodMinutes != 0) return false;

            DateTime l = user.LastDownloaded;
            DateTime n = DateTime.UtcNow;
            TimeSpan tu = n >= l ? n - l : l - n;
            if (tu.TotalMinutes < 3) return false;

            return true;
        }
    }
}
