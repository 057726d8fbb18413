/*
 * Shared utilities: a per-thread instance store, date formatting and median helpers, and
 * window-position persistence. PositionPersister builds a settings key from the window and control
 * type names and writes or reads a rectangle through Settings.Set and Settings.Get.
 * WPFPositionPersister keeps one instance per control in a static map, finds the enclosing Window,
 * and hooks Loaded to restore, Closing to save and Closed to unregister. WindowPosition adds the
 * window state on top of that.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using WPFControl = System.Windows.Controls.Control;

namespace Common
{
    /// <summary>
    /// Gives each thread its own DATA, created on the first read of Current from that thread and
    /// keyed by ManagedThreadId; Results lists every instance created so far.
    /// </summary>
    public class TLS<DATA> where DATA : class, new()
    {
        private System.Collections.Generic.Dictionary<int, DATA> _Dictionary = new System.Collections.Generic.Dictionary<int, DATA>();
        private System.Collections.Generic.List<DATA> _List = new System.Collections.Generic.List<DATA>();
        private object _Key = new object();

        public DATA Current
        {
            get
            {
                int tid = System.Threading.Thread.CurrentThread.ManagedThreadId;
                DATA data = default(DATA);
                lock (_Key)
                {
                    if (!_Dictionary.TryGetValue(tid, out data))
                    {
                        data = new DATA();
                        _Dictionary.Add(tid, data);
                        // The list is copied and then swapped rather than appended in place, so a
                        // collection already returned by Results never changes while a caller
                        // enumerates it.
                        System.Collections.Generic.List<DATA> l = new List<DATA>(_List);
                        l.Add(data);
                        System.Threading.Thread.MemoryBarrier();
                        System.Threading.Interlocked.Exchange(ref _List, l);
                    }
                }
                return data;
            }
        }

        public System.Collections.Generic.ICollection<DATA> Results
        {
            get { return _List; }
        }
    }
}
namespace Common
{
    static class Extensions
    {
        /// <summary>
        /// Local time in 24-hour form; a DateTime of Unspecified kind is treated as UTC by
        /// ToLocalTime.
        /// </summary>
        public static string ToNormalDisplay(this DateTime dt)
        {
            return dt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
        }

        public static string ToNormalInternal(this DateTime dt)
        {
            // Converts to UTC and appends a literal Z, giving an ISO 8601 style timestamp without
            // fractional seconds.
            return dt.ToUniversalTime().ToString(@"yyyy-MM-dd'T'HH:mm:ss'Z'");
        }

        /// <summary>
        /// Returns the middle element of the sorted sequence. With 4 items the index is 4 / 2 = 2,
        /// the upper of the two middle values. An empty sequence gives default(T). The sequence is
        /// enumerated twice, once to count and once to sort.
        /// </summary>
        public static T Median<T>(this IEnumerable<T> list)
        {
            int c = list.Count();
            if (c == 0) return default(T);
            IOrderedEnumerable<T> l = list.OrderBy(o => o);
            return l.ElementAt(c / 2);
        }
    }

    /// <summary>
    /// CONTROL is the element whose position is tracked and FORM the window type; subclasses supply
    /// Position, which Save writes out and Restore assigns back.
    /// </summary>
    abstract class PositionPersister<CONTROL, FORM> where CONTROL : class where FORM : CONTROL
    {
        private const string KEY = "Positions";

        public CONTROL Control { get; private set; }
        public FORM Form { get; protected set; }

        protected PositionPersister(CONTROL control)
        {
            Control = control;
        }

        protected virtual string ControlName
        {
            get { return Control.GetType().Name; }
        }

        protected virtual string FormName
        {
            get { return Form == null ? null : Form.GetType().Name; }
        }

        protected virtual bool IsForm
        {
            // Reference comparison, true when the tracked control is the window itself.
            get { return Control == (CONTROL)(object)Form; }
        }

        protected virtual string Key
        {
            get
            {
                // Example: a ListView inside MainWindow gives Positions\MainWindow\ListView, and
                // MainWindow itself gives Positions\MainWindow.
                return IsForm
                    ? (KEY + '\\' + FormName)
                    : (KEY + '\\' + FormName + '\\' + ControlName);
            }
        }

        protected abstract System.Windows.Rect Position { get; set; }

        public virtual void Save()
        {
            string k = Key;
            System.Windows.Rect r = Position;
            // Coordinates are truncated to whole numbers, e.g. a Left of 120.7 is stored as 120.
            Settings.Set(k, "Top", (int)r.Y);
            Settings.Set(k, "Left", (int)r.X);
            Settings.Set(k, "Width", (int)r.Width);
            Settings.Set(k, "Height", (int)r.Height);
        }

        public virtual void Restore()
        {
            string k = Key;
            System.Windows.Rect r = Position;
            System.Windows.Rect d = new Rect();
            // Each field is read into a fresh Rect, and the whole rectangle is applied in one
            // assignment to Position.
            d.Y = Settings.Get(k, "Top", (int)r.Top);
            d.X = Settings.Get(k, "Left", (int)r.Left);
            d.Width = Settings.Get(k, "Width", (int)r.Width);
            d.Height = Settings.Get(k, "Height", (int)r.Height);
            Position = d;
        }
    }

    class WPFPositionPersister : PositionPersister<WPFControl, System.Windows.Window>
    {
        /// <summary>
        /// Static; each entry is removed when its window closes, so closed windows and their
        /// controls are not kept referenced.
        /// </summary>
        private static System.Collections.Generic.Dictionary<WPFControl, WPFPositionPersister> sList = new System.Collections.Generic.Dictionary<WPFControl, WPFPositionPersister>();

        public static WPFPositionPersister Get(WPFControl control)
        {
            WPFPositionPersister pp = null;
            if (sList.TryGetValue(control, out pp)) return pp;
            return null;
        }

        public static WPFPositionPersister GetCreate(WPFControl control)
        {
            // The constructor registers the new instance in sList, so later calls for the same
            // control return it.
            WPFPositionPersister pp = Get(control);
            if (pp == null)
            {
                pp = new WPFPositionPersister(control);
            }
            return pp;
        }

        public static WPFPositionPersister Save(WPFControl control)
        {
            WPFPositionPersister pp = GetCreate(control);
            pp.Save();
            return pp;
        }

        public static WPFPositionPersister Restore(WPFControl control)
        {
            WPFPositionPersister pp = GetCreate(control);
            pp.Restore();
            return pp;
        }

        protected WPFPositionPersister(WPFControl control)
            : base(control)
        {
            sList.Add(control, this);
            // Walks up the logical parents, panels included; the outermost Window found becomes
            // Form. Form stays null when the control is not yet parented inside a Window, and the
            // Closing hookup below then throws.
            for (FrameworkElement p = Control; p != null; p = p.Parent as FrameworkElement)
            {
                if (p is System.Windows.Window) Form = (System.Windows.Window)p;
            }

            // The handlers capture this instance: the position is restored each time the control
            // raises Loaded, saved when the window starts closing, and the map entry is dropped
            // once it has closed.
            Control.Loaded += (s, e) => Restore();
            Form.Closing += (s, e) => Save();
            Form.Closed += (s, e) => sList.Remove(control);
        }

        protected override System.Windows.Rect Position
        {
            // Reads the rendered size from ActualWidth and ActualHeight but writes Width and
            // Height, so a restore sets the requested size.
            get { return new Rect(Form.Left, Form.Top, Form.ActualWidth, Form.ActualHeight); }
            set
            {
                Form.Left = value.Left;
                Form.Top = value.Top;
                Form.Width = value.Width;
                Form.Height = value.Height;
            }
        }
    }

	class WindowPosition : WPFPositionPersister
    {
        public static void Attach(System.Windows.Window window)
        {
            // The instance need not be kept: the constructor stores it in the static map and in
            // the window's event handlers.
            new WindowPosition(window);
        }

        public WindowPosition(System.Windows.Window window)
            : base(window)
        {
        }

        public override void Save()
        {
			if (Form != null)
			{
				System.Windows.WindowState ws = Form.WindowState;
				Settings.Set(Key, "WindowState", (int)ws);
				// While the window is maximized or minimized only the state is written, so the
				// last normal-size bounds stay stored.
				if (ws != System.Windows.WindowState.Normal) return;
			}
			base.Save();
        }

        public override void Restore()
        {
            // Bounds are applied before the state, so a window restored as maximized still has its
            // normal bounds to return to.
            base.Restore();
			if (Form != null)
			{
				Form.WindowState = (System.Windows.WindowState)Settings.Get(Key, "WindowState", (int)System.Windows.WindowState.Normal);
			}
        }
    }
}
