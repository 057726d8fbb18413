/*
 * Shows a collection of users, their articles and their dated stats in a single Xceed DataGrid
 * that switches between five views: all authors, one author's totals, the details for one totals
 * date, the articles, and one article's history. The current view, the previous view (whose sort
 * is saved) and the selected user, article and stat date together decide what the grid shows.
 * Loading or changing the collection goes through SetUsers, which adds an "All Users" entry with
 * Id -1. The property-change handlers then call SwapView or SwapViews, which update the headings
 * and rebuild the grid source while keeping the selection. A BackgroundWorker downloads stats for
 * each user and sends each grid refresh back to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using Xceed.Wpf.DataGrid;

namespace ArticleRatings
{
	//========================================================================

	public partial class Window1 : Window, INotifyPropertyChanged
	{
		#region Constants

		/// <summary>
		/// Filter for the open and save dialogs. Dialog filter indexes start at 1, so the binary
		/// entry is 1 and the XML entry is 2, which is what FilterIndex returns.
		/// </summary>
		const String FileFilter = "Binary Files [ *.bob ]|*.bob" +
												"|" +
										"XML Files [ *.xml ]|*.xml" +
												"|" +
										"All Files [ *.* ]|*.*";

		#endregion
		#region Private types

		/// <summary>
		/// Display modes of the single grid. None is the state before any view is chosen and after
		/// "All Users" or no user is selected; SwapViews always moves it on to Authors or Articles.
		/// </summary>
		private enum Views
		{
			None,
			Authors,
			Totals,
			TotalDetails,
			Articles,
			ArticleDetails,
		}

		#endregion
		#region Dependable Properties

		/// <summary>
		/// The full collection, including the Id -1 "All Users" entry that SetUsers adds. Assigning
		/// it runs Users_Changed through the descriptor hooked up in the constructor.
		/// </summary>
		public static readonly DependencyProperty UsersProperty = DependencyProperty.Register("Users", typeof(Users), typeof(Window1));

		public Users Users
		{
			get { return (Users)GetValue(UsersProperty); }
			set { SetValue(UsersProperty, value); }
		}

		/// <summary>
		/// The grid's source. Each refresh replaces it with a new object rather than editing it,
		/// and GenerateGridItemsSource reads the old value to save its sort before it is replaced.
		/// </summary>
		public static readonly DependencyProperty GridItemsSourceProperty = DependencyProperty.Register("GridItemsSource", typeof(DataGridCollectionView), typeof(Window1));

		public DataGridCollectionView GridItemsSource
		{
			get { return (DataGridCollectionView)GetValue(GridItemsSourceProperty); }
			set { SetValue(GridItemsSourceProperty, value); }
		}

		/// <summary>
		/// Can be a real user (Id &gt; 0) or the Id -1 "All Users" entry. SelectedUserInternal
		/// turns the second case into the user of the grid row. Changes run SelectedUser_Changed.
		/// </summary>
		public static readonly DependencyProperty SelectedUserProperty = DependencyProperty.Register("SelectedUser", typeof(User), typeof(Window1));

		public User SelectedUser
		{
			get { return (User)GetValue(SelectedUserProperty); }
			set { SetValue(SelectedUserProperty, value); }
		}

		/// <summary>
		/// Set from article rows by grid_SelectedItemChanged and reset to null by
		/// SelectedUser_Changed, so it never points at another user's article after the user
		/// changes.
		/// </summary>
		public static readonly DependencyProperty SelectedArticleProperty = DependencyProperty.Register("SelectedArticle", typeof(Article), typeof(Window1));

		public Article SelectedArticle
		{
			get { return (Article)GetValue(SelectedArticleProperty); }
			set { SetValue(SelectedArticleProperty, value); }
		}

		/// <summary>
		/// Created on first use by UpdateDetails; later calls update that same instance.
		/// </summary>
		public static readonly DependencyProperty DetailsProperty = DependencyProperty.Register("Details", typeof(Details), typeof(Window1));

		public Details Details
		{
			get { return (Details)GetValue(DetailsProperty); }
			set { SetValue(DetailsProperty, value); }
		}

		#endregion
		#region INotifyPropertyChanged

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Used for SelectedUserInternal, which is computed and has no dependency property that
		/// could report its changes.
		/// </summary>
		protected void RaisePropertyChanged(String property)
		{
			if (PropertyChanged != null)
				PropertyChanged(this, new PropertyChangedEventArgs(property));
		}

		#endregion

		/// <summary>
		/// Target of Save and starting name for Save As. FileNew sets it, and so does each
		/// successful open or save; a failed open leaves it unchanged.
		/// </summary>
		String _Filepath;
		/// <summary>
		/// The view the current grid source was built for. GenerateGridItemsSource uses it to
		/// choose which per-view sort collection receives the outgoing grid's sort.
		/// </summary>
		Views _LastView;
		Views _View;

		/// <summary>
		/// Captured in the constructor so UpdateGridItemsSource can tell when the worker thread
		/// calls it and post the call to _UIContext.
		/// </summary>
		Int32 _UIThreadId = -1;
		SynchronizationContext _UIContext;

		/// <summary>
		/// Sort memory kept per view. The Totals and ArticleDetails collections start null so
		/// GenerateGridItemsSource can seed them with a descending LineText sort the first time.
		/// </summary>
		SortDescriptionCollection _AuthorsSort = new SortDescriptionCollection();
		SortDescriptionCollection _TotalsSort;
		SortDescriptionCollection _TotalDetailsSort = new SortDescriptionCollection();
		SortDescriptionCollection _ArticleSort = new SortDescriptionCollection();
		SortDescriptionCollection _ArticleDetailsSort;
		/// <summary>
		/// Non-null only while a download is running; GetRatings uses this to decide whether the
		/// button starts a download or cancels one.
		/// </summary>
		BackgroundWorker _Worker;
		/// <summary>
		/// Users to download, filled on the UI thread before the worker starts; Download loops over
		/// an array copy of it.
		/// </summary>
		List<User> _WorkerUsers = new List<User>();

		/// <summary>
		/// Call after anything that changes the grid selection or SelectedArticle, so bindings to
		/// SelectedUserInternal and the Details panel stay current.
		/// </summary>
		private void RaiseSelectionPropertiesChanged()
		{
			RaisePropertyChanged("SelectedUserInternal");
			UpdateDetails();
		}

		/// <summary>
		/// Moving the combo box to -1 and back to the same index makes it report a selection
		/// change, and notifications are raised after each step. The selected user is then asked to
		/// raise its own property changes. Downloaded calls this so refreshed data shows up.
		/// </summary>
		private void ReloadUser()
		{
			Int32 selectedIndex = cbUsers.SelectedIndex;

			cbUsers.SelectedIndex = -1;
			RaiseSelectionPropertiesChanged();

			cbUsers.SelectedIndex = selectedIndex;
			RaiseSelectionPropertiesChanged();

			User u = SelectedUserInternal;
			if (u != null)
				u.RaisePropertiesChanged();
		}

		/// <summary>
		/// Uses SelectedUser when it is a real user (Id &gt; 0). Otherwise, for example with "All
		/// Users" (Id -1), it uses the user of the selected grid row when that row is an
		/// IUserLineEx. Returns null when neither applies, including before the grid exists.
		/// </summary>
		public User SelectedUserInternal
		{
			get
			{
				User u = SelectedUser;
				if ((u != null) && (u.Id > 0))
					return u;

				if (grid == null)
					return null;

				IUserLineEx l = grid.SelectedItem as IUserLineEx;
				if (l == null)
					return null;

				return l.User;
			}
		}

		/// <summary>
		/// Fills the three fields from the Current* properties, which all look at the same view and
		/// selection, so URL, title and description always describe the same item.
		/// </summary>
		private void UpdateDetails()
		{
			if (Details == null)
				Details = new Details();

			Details.Url = CurrentUrl;
			Details.Title = CurrentTitle;
			Details.Description = CurrentDescription;
		}

		/// <summary>
		/// In Authors and Totals it returns the member page path of a real selected user; in the
		/// article-based views it returns the selected article's URL. None, and any case with no
		/// match, give an empty string, which btnBrowser_Click treats as nothing to open.
		/// </summary>
		private String CurrentUrl
		{
			get
			{
				switch (_View)
				{
					case Views.Authors:
					case Views.Totals:
					{
						User u = SelectedUserInternal;

						if ((u != null) && (u.Id > 0))
							return CodeProject.MemberRelativeUrl(u.Id);

						break;
					}
					case Views.TotalDetails:
					case Views.Articles:
					case Views.ArticleDetails:
					{
						Article a = SelectedArticle;
						if (a != null)
							return a.Url;

						break;
					}
				}
				return String.Empty;
			}
		}

		private String CurrentTitle
		{
			get
			{
				switch (_View)
				{
					case Views.Authors:
					case Views.Totals:
					{
						User u = SelectedUserInternal;

						if ((u != null) && (u.Id > 0))
							return u.Name;

						break;
					}
					case Views.TotalDetails:
					case Views.Articles:
					case Views.ArticleDetails:
					{
						Article a = SelectedArticle;
						if (a != null)
							return a.Title;

						break;
					}
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// Ranks a real user by article count, checking the highest bracket first. Examples: 30
		/// articles gives "Legend", 15 "Prolific", 4 "Contributor", 0 "Browser".
		/// </summary>
		private String CurrentDescription
		{
			get
			{
				switch (_View)
				{
					case Views.Authors:
					case Views.Totals:
					{
						User u = SelectedUserInternal;

						if ((u != null) && (u.Id > 0))
						{
							Int32 articleCount = u.Articles.Count;

								 if (articleCount >= 25) return "Legend";
							else if (articleCount >= 15) return "Prolific";
							else if (articleCount >=  5) return "Writer";
							else if (articleCount >=  1) return "Contributor";
							else                return "Browser";
						}

						break;
					}
					case Views.TotalDetails:
					case Views.Articles:
					case Views.ArticleDetails:
					{
						Article a = SelectedArticle;
						if (a != null)
							return a.Description;

						break;
					}
				}
				return String.Empty;
			}
		}

		/// <summary>
		/// Date of the last selected stat line, set by grid_SelectedItemChanged. It chooses which
		/// stats TotalDetails lists and which Totals row is reselected after a refresh.
		/// </summary>
		DateTime CurrentStatDateTime { get; set; }

		/// <summary>
		/// The UI context and thread id are captured before anything can call
		/// UpdateGridItemsSource. The value-change hooks are registered before OpenDefaultFile, so
		/// loading the first file runs Users_Changed and SelectedUser_Changed, which build the
		/// first view.
		/// </summary>
		public Window1()
		{
			InitializeComponent();
			_UIContext = SynchronizationContext.Current;
			_UIThreadId = Thread.CurrentThread.ManagedThreadId;
			Common.WindowPosition.Attach(this);

			RecentFileList.MenuClick += RecentFileList_MenuClick;
			Loaded += Window_Loaded;

			KeyDown        += Window_KeyDown;
			PreviewKeyDown += Window_PreviewKeyDown;

			AddCommandBindings();
			_HideDuplicates.IsChecked = Glob.HideDuplicates;

			// Class handlers apply to every DataRow and DataGridControl in the application, not
			// only this window's grid; double-clicking any row moves to the next view through
			// SwapViews.
			EventManager.RegisterClassHandler(typeof(DataRow),          Control.MouseDoubleClickEvent, new RoutedEventHandler((s,a)=>SwapViews()));
			EventManager.RegisterClassHandler(typeof(DataGridControl),  UIElement.PreviewKeyDownEvent, new RoutedEventHandler((s,a)=>grid_PreviewKeyDown(s, (KeyEventArgs)a)));

			DependencyPropertyDescriptor dpd;

			dpd = DependencyPropertyDescriptor.FromProperty(UsersProperty, typeof(Window1));
			dpd.AddValueChanged(this, Users_Changed);

			dpd = DependencyPropertyDescriptor.FromProperty(SelectedUserProperty, typeof(Window1));
			dpd.AddValueChanged(this, SelectedUser_Changed);

			// Plain dependency properties raise no CLR events, so value-change callbacks are
			// attached through property descriptors. Only the SelectedItem callback does any work.
			dpd = DependencyPropertyDescriptor.FromProperty(DataGridControl.SelectedIndexProperty, typeof(DataGridControl));
			dpd.AddValueChanged(grid, grid_SelectedIndexChanged);

			dpd = DependencyPropertyDescriptor.FromProperty(DataGridControl.SelectedItemProperty, typeof(DataGridControl));
			dpd.AddValueChanged(grid, grid_SelectedItemChanged);

			OpenDefaultFile();
		}

		private void Window_Loaded(Object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// F5 is bound to Refresh, which rebuilds the grid source while keeping the selection.
		/// </summary>
		private void AddCommandBindings()
		{
			InputBindings.Add(new InputBinding(NavigationCommands.Refresh, new KeyGesture(Key.F5)));

			CommandBindings.Add(new CommandBinding(ApplicationCommands.New, (target, e) => FileNew()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Open, (target, e) => FileOpen()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Save, (target, e) => FileSave()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.SaveAs, (target, e) => FileSaveAs()));
			CommandBindings.Add(new CommandBinding(ApplicationCommands.Close, (target, e) => Close()));

			CommandBindings.Add(new CommandBinding(NavigationCommands.Refresh,              (target, e) => UpdateGridItemsSource()));

			CommandBindings.Add(new CommandBinding(Command.AddUser,               (target, e) => AddUser()));
			CommandBindings.Add(new CommandBinding(Command.RemoveDuplicateStats,  (target, e) => RemoveDuplicateStats()));
			CommandBindings.Add(new CommandBinding(Command.HideDuplicates,        (target, e) => HideDuplicates()));
			CommandBindings.Add(new CommandBinding(Command.EditOptions,           (target, e) =>EditOptions()));
		}

		/// <summary>
		/// Backspace and Delete both go to EditDelete, which decides what to remove from the
		/// current view and asks for confirmation in most views.
		/// </summary>
		private void Window_KeyDown(Object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.Back:
				case Key.Delete:
				EditDelete();
				break;
			}
		}

		/// <summary>
		/// The preview handler runs before the grid handles keys. Ctrl+A jumps to Authors, and Home
		/// and End select the first or last item. Home and End are marked handled even when the
		/// grid is empty, so the grid never sees them.
		/// </summary>
		private void Window_PreviewKeyDown(Object sender, KeyEventArgs e)
		{
			switch (e.Key)
			{
				case Key.A:
				if (Keyboard.Modifiers == ModifierKeys.Control)
				{
					SwapView(Views.Authors);
					e.Handled = true;
					return;
				}
				break;

				case Key.Home:
				if (grid.Items.Count > 0)
					grid.CurrentItem = grid.SelectedItem = grid.Items[0];
				e.Handled = true;
				return;

				case Key.End:
				if (grid.Items.Count > 0)
					grid.CurrentItem = grid.SelectedItem = grid.Items[grid.Items.Count - 1];
				e.Handled = true;
				return;
			}
		}

		private void grid_PreviewKeyDown(Object sender, KeyEventArgs e)
		{
			// Actions to take when a key is pressed and the gird has focus...
		}

		#region Grid and SwapViews

		private void UpdateGridItemsSource()
		{
			UpdateGridItemsSource(null);
		}

		/// <summary>
		/// Calls from the worker thread are posted to the UI thread and return at once. On the UI
		/// thread, the selection is read before the source is replaced, so the matching row can be
		/// selected again in the new items.
		/// </summary>
		private void UpdateGridItemsSource(User selectUser)
		{
			if (Thread.CurrentThread.ManagedThreadId != _UIThreadId)
			{
				_UIContext.Post(state => UpdateGridItemsSource(selectUser), null);
				return;
			}

			// An explicit user takes priority; for example, Download passes the user whose stats
			// were just fetched.
			User        selectedUser    = selectUser ?? SelectedUserInternal;
			Article     selectedArticle = SelectedArticle;
			DateTime    statDateTime    = CurrentStatDateTime;

			if (_View == Views.Authors)
			{
				// Should never need to do this...
				// ...only causes unnecessary changes...
				// ...to items in collection to be monitored...
				// ...because of the changed selection.

				if (cbUsers.SelectedIndex != 0)
					cbUsers.SelectedIndex = 0;
			}

			GridItemsSource = GenerateGridItemsSource();

			Object correctItem = null;

			// Users and articles are matched by reference and totals rows by their stat date. The
			// loops do not break, so the last match wins. ArticleDetails never matches and always
			// falls back to the first row.
			switch (_View)
			{
				case Views.Authors:
				if (selectedUser != null)
				{
					foreach (IUserLineEx i in grid.Items)
					{
						if (i.User == selectedUser)
							correctItem = i;
					}
				}
				break;

				case Views.Totals:
				foreach (IDetailLineEx i in grid.Items)
				{
					if (i.Stat.DateTime == statDateTime)
						correctItem = i;
				}
				break;

				case Views.TotalDetails:
				case Views.Articles:
				if (selectedArticle != null)
				{
					foreach (IArticleLineEx i in grid.Items)
					{
						if (i.Article == selectedArticle)
							correctItem = i;
					}
				}
				break;

				case Views.ArticleDetails:
				default:
				break;
			}

			// With no match the first row is selected; an empty grid leaves the selection null.
			if (correctItem == null)
			{
				if (grid.Items.Count > 0)
					correctItem = grid.Items[0];
			}

			// A non-null item sends notifications through grid_SelectedItemChanged. That handler
			// returns early for null, so the null case raises them here.
			grid.CurrentItem = grid.SelectedItem = correctItem;
			if (correctItem == null)
				RaiseSelectionPropertiesChanged();
		}

		/// <summary>
		/// Returns a new collection view for _View, or null for None or when the view's user or
		/// article is missing. It saves the outgoing sort under _LastView, builds the items,
		/// applies the new view's stored sort and registers the stat item properties.
		/// </summary>
		private DataGridCollectionView GenerateGridItemsSource()
		{
			#region NONE

			if (_View == Views.None)
				return null;

			#endregion
			#region Check if Sort defaults needed to be made

			if (_TotalsSort == null)
			{
				_TotalsSort = new SortDescriptionCollection();
				_TotalsSort.Add(new SortDescription("LineText", ListSortDirection.Descending));
			}

			if (_ArticleDetailsSort == null)
			{
				_ArticleDetailsSort = new SortDescriptionCollection();
				_ArticleDetailsSort.Add(new SortDescription("LineText", ListSortDirection.Descending));
			}
			#endregion
			#region Save existing sort, it we are changing views

			// For example, a user sorts Articles by StatViews and then switches to Totals. The
			// Articles sort is copied here into _ArticleSort and applied again on the next return
			// to Articles.
			DataGridCollectionView previous = GridItemsSource;
			if (previous != null)
			{
				SortDescriptionCollection sort = null;

				switch (_LastView)
				{
					case Views.Authors:
					sort = _AuthorsSort;
					break;

					case Views.Totals:
					sort = _TotalsSort;
					break;

					case Views.TotalDetails:
					sort = _TotalDetailsSort;
					break;

					case Views.Articles:
					sort = _ArticleSort;
					break;

					case Views.ArticleDetails:
					sort = _ArticleDetailsSort;
					break;

					// None falls under its own case below and saves nothing; _LastView is None
					// before the first view is built.
					default:
					throw new InvalidOperationException("Unknown last view: " + _LastView);

					case Views.None:
					break;
				}

				if (sort != null)
				{
					sort.Clear();
					foreach (SortDescription d in previous.SortDescriptions)
						sort.Add(d);
				}
			}
			#endregion
			// Updated only after the save above, so the next call stores the sort under the view
			// being built now.
			_LastView = _View;
			#region Generate collection

			IEnumerable<ILineEx>    items       = null;
			Users                   users       = Users;
			User                    user        = SelectedUserInternal;
			Article                 article     = SelectedArticle;

			switch (_View)
			{
				case Views.Authors:
				if (users != null)
					items = users.LineExEnumerable;
				break;

				case Views.Totals:
				if (user != null)
					items = user.Totals(true);
				break;

				case Views.TotalDetails:
				if (user != null)
					items = user.Stats(CurrentStatDateTime);
				break;

				case Views.Articles:
				if (user != null)
					items = user.Articles.LineExEnumerable;
				break;

				case Views.ArticleDetails:
				if (article != null)
					items = article.Stats.LineExEnumerable;
				break;

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}
			#endregion
			if (items == null)
				return null;

			// ToList takes a fixed snapshot of the lines; later changes to users or articles show
			// only after another UpdateGridItemsSource.
			DataGridCollectionView view = new DataGridCollectionView(items.ToList());

			#region Add Sort
			SortDescriptionCollection sorts = null;

			switch (_View)
			{
				case Views.Authors:
				sorts = _AuthorsSort;
				break;

				case Views.Totals:
				sorts = _TotalsSort;
				break;

				case Views.TotalDetails:
				sorts = _TotalDetailsSort;
				break;

				case Views.Articles:
				sorts = _ArticleSort;
				break;

				case Views.ArticleDetails:
				sorts = _ArticleDetailsSort;
				break;

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}

			// The old view's sort is cleared only after it was copied above, so the saved copy
			// keeps it.
			if (previous != null)
				previous.SortDescriptions.Clear();

			// Entries are copied one by one, so sorting in the grid changes the view's own
			// SortDescriptions and not the stored collection until the next save.
			foreach (SortDescription s in sorts)
				view.SortDescriptions.Add(s);
			#endregion
			#region Add ItemProperties
			// All views register the same nine stat columns.
			view.ItemProperties.Add(new DataGridItemProperty("StatCount",           "StatCount",            typeof(Int32),      true));
			view.ItemProperties.Add(new DataGridItemProperty("StatUpdated",         "StatUpdated",          typeof(DateTime),   true));
			view.ItemProperties.Add(new DataGridItemProperty("StatViews",           "StatViews",            typeof(Int32),      true));
			view.ItemProperties.Add(new DataGridItemProperty("StatVotes",           "StatVotes",            typeof(Int32),      true));
			view.ItemProperties.Add(new DataGridItemProperty("StatRating",          "StatRating",           typeof(Single),     true));
			view.ItemProperties.Add(new DataGridItemProperty("StatWeightedRating",  "StatWeightedRating",   typeof(Single),     true));
			view.ItemProperties.Add(new DataGridItemProperty("StatPopularity",      "StatPopularity",       typeof(Single),     true));
			view.ItemProperties.Add(new DataGridItemProperty("StatWeightedPopularity","StatWeightedPopularity",typeof(Single), true));
			view.ItemProperties.Add(new DataGridItemProperty("StatAnalysis",        "StatAnalysis",         typeof(String),     true));
			#endregion

			return view;
		}

		/// <summary>
		/// The double-click navigation cycle. It needs an effective user except in None, and a
		/// selected article in Articles and TotalDetails. None goes to Authors (no real user) or
		/// Articles; Authors goes to Articles; Totals goes to TotalDetails and then ArticleDetails;
		/// Articles and ArticleDetails swap.
		/// </summary>
		private void SwapViews()
		{
			if ((SelectedUserInternal == null) && (_View != Views.None))
				return;

			if ((SelectedArticle == null) && ((_View == Views.Articles) || (_View == Views.TotalDetails)))
				return;

			switch (_View)
			{
				case Views.None:
				if ((SelectedUser == null) || (SelectedUser.Id < 0))
					_View = Views.Authors;
				else
					_View = Views.Articles;
				break;

				case Views.Authors:
				// Assigning a different user runs SelectedUser_Changed while _View is still
				// Authors, which calls back into SwapViews before the line below runs.
				SelectedUser = SelectedUserInternal;
				_View = Views.Articles;
				break;

				case Views.Totals:
				_View = Views.TotalDetails;
				break;

				case Views.TotalDetails:
				_View = Views.ArticleDetails;
				break;

				case Views.Articles:
				_View = Views.ArticleDetails;
				break;

				case Views.ArticleDetails:
				_View = Views.Articles;
				break;

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}

			ViewChanged();
		}

		private void SwapView(Views view)
		{
			SwapView(view, null);
		}

		/// <summary>
		/// Totals and Articles need a user (the given one or the effective one) and make it
		/// SelectedUser, or they return with no change. Other views switch directly. The given user
		/// is passed on so ViewChanged selects its row.
		/// </summary>
		private void SwapView(Views view, User user)
		{
			switch (view)
			{
				case Views.Totals:
				case Views.Articles:
				User u =  user ?? SelectedUserInternal;
				if (u == null)
					return;
				SelectedUser = u;
				_View = view;
				break;

				case Views.Authors:
				case Views.TotalDetails:
				case Views.ArticleDetails:
				_View = view;
				break;

				default:
				throw new InvalidOperationException("Unknown view: " + view);
			}

			ViewChanged(user);
		}

		private void ViewChanged()
		{
			ViewChanged(null);
		}

		/// <summary>
		/// Updates the button captions, the heading and the column visibility for _View, then
		/// rebuilds the grid. Columns are found by position, so changing the column order in the
		/// grid changes which columns are shown or hidden.
		/// </summary>
		private void ViewChanged(User user)
		{
			#region Update Headings

			btnTotals .Content = (_View != Views.Totals)   ? "Show Totals"   : "Show History";
			btnDetails.Content = (_View != Views.Articles) ? "Show Articles" : "Show Details";

			switch (_View)
			{
				case Views.Authors:
				_HistoryText.Text = "All Author Totals";
				break;

				case Views.Totals:
				_HistoryText.Text = "Selected Author Totals";
				break;

				case Views.TotalDetails:
				_HistoryText.Text = Common.Extensions.ToNormalDisplay(CurrentStatDateTime);
				break;

				case Views.Articles:
				_HistoryText.Text = "Current Articles";
				break;

				case Views.ArticleDetails:
				_HistoryText.Text = "Article Details";
				break;

				default:
				throw new ApplicationException("Unkonwn view: " + _View);
			}

			Boolean authorOrTotal = (_View == Views.Authors) || (_View == Views.Totals);

			grid.Columns[1].Visible = authorOrTotal;
			grid.Columns[6].Visible = authorOrTotal;
			grid.Columns[8].Visible = authorOrTotal;

			grid.Columns[9].Visible = (_View == Views.ArticleDetails) || (_View == Views.Totals); // Analysis

			btnAnalyse.IsEnabled = (_View == Views.TotalDetails) || (_View == Views.Articles) || (_View == Views.ArticleDetails);
			#endregion
			#region Update Selection

			// Authors with no explicit user selects the user whose Id is stored in
			// Glob.SelectedUserId, or none when no user has that Id.
			if ((_View == Views.Authors) && (user == null))
			{
				Int32 userId = Glob.SelectedUserId.Int;
				user = Users.Values.SingleOrDefault(u => u.Id == userId);
			}

			UpdateGridItemsSource(user);
			#endregion
		}
		#endregion
		#region Get Ratings

		/// <summary>
		/// Starts or cancels a download. With "All Users" (Id &lt; 0) it queues every real user;
		/// otherwise it queues the effective user and stops with a message when there is none.
		/// Cancelling drops the worker reference at once, so the button can start a new run; the
		/// cancelled run's completion returns early.
		/// </summary>
		private void GetRatings()
		{
			if (_Worker == null)
			{
				#region Initial state - attempt start
				if (SelectedUser.Id < 0)
				{
					_WorkerUsers.Clear();
					_WorkerUsers.AddRange(GetUsers().Values);
				}
				else
				{
					User u = SelectedUserInternal;
					if (u == null)
					{
						MessageBox.Show("Please select a user", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
						return;
					}

					_WorkerUsers.Clear();
					_WorkerUsers.Add(u);
				}

				_Worker = new BackgroundWorker();
				_Worker.DoWork                      += Download;
				_Worker.RunWorkerCompleted          += Downloaded;
				_Worker.WorkerSupportsCancellation  = true;

				_Worker.RunWorkerAsync();

				btnGetRatings.Content = "Cancel";
				#endregion
			}
			else
			{
				#region Busy state - attempt cancel
				_Worker.CancelAsync();
				_Worker = null;
				btnGetRatings.Content = "Get Ratings !";
				#endregion
			}
		}

		/// <summary>
		/// Pairs a user with the exception its download threw, so Downloaded can report each
		/// failure by Id and name.
		/// </summary>
		private class GetRatingsExceptions
		{
			public User         User        { get; set; }
			public Exception    Exception   { get; set; }
		}

		/// <summary>
		/// Runs on the worker thread. Cancellation is checked before and after each user's
		/// download. A failing user is recorded and the loop goes on. Each success posts a grid
		/// refresh that selects that user. The finally block sets Cancel, the list of failures, or
		/// the worker itself as a non-null success value, because Downloaded ignores a null result.
		/// </summary>
		private void Download(Object sender, DoWorkEventArgs e)
		{
			BackgroundWorker worker = (sender as BackgroundWorker);
			List<GetRatingsExceptions> exceptions = new List<GetRatingsExceptions>();

			try
			{
				foreach (User user in _WorkerUsers.ToArray())
				{
					if (worker.CancellationPending)
						return;

					try
					{
						Downloads.GetStats(user, false);
					}
					catch (Exception ex)
					{
						exceptions.Add(new GetRatingsExceptions() { User = user, Exception = ex });
					}

					if (worker.CancellationPending)
						return;

					UpdateGridItemsSource(user);
				}
			}
			finally
			{
				if (worker.CancellationPending)
				{
					e.Cancel = true;
				}
				else if (exceptions.Count > 0)
				{
					e.Result = exceptions;
				}
				else
				{
					e.Result = worker;
				}
			}
		}

		/// <summary>
		/// Runs on the UI thread. It shows one message per failed user, then leaves ArticleDetails
		/// through SwapViews (to Articles) or refreshes the grid in place. The finally block resets
		/// the button and worker and reloads the user bindings; a cancelled run returns before any
		/// of this.
		/// </summary>
		private void Downloaded(Object sender, RunWorkerCompletedEventArgs e)
		{
			if (e.Cancelled)
				return;

			if (e.Result == null)
				return;

			try
			{
				if (e.Result is IEnumerable<GetRatingsExceptions>)
				{
					foreach (GetRatingsExceptions getRatingException in (e.Result as IEnumerable<GetRatingsExceptions>))
					{
						MessageBox.Show(getRatingException.Exception.ToString(), "Download failed for: " + getRatingException.User.Id + ": '" + getRatingException.User.Name + "'.", MessageBoxButton.OK, MessageBoxImage.Hand);
					}
				}

				if (_View == Views.ArticleDetails)
					SwapViews();
				else
					UpdateGridItemsSource();
			}
			finally
			{
				_Worker = null;
				btnGetRatings.Content = "Get Ratings !";
				ReloadUser();
			}
		}
		#endregion
		#region Analyse

		/// <summary>
		/// Finds the article from the selected row: directly for article rows, and through the stat
		/// for detail rows. It opens a modal Analysis window owned by this window; other views and
		/// rows with no article do nothing.
		/// </summary>
		private void Analyse()
		{
			Object      item    = grid.SelectedItem;
			Article     article = null;

			switch (_View)
			{
				case Views.None:
				case Views.Authors:
				case Views.Totals:
				return;

				case Views.TotalDetails:
				case Views.Articles:
				{
					IArticleLineEx l = item as IArticleLineEx;
					if (l != null)
						article = l.Article;

					break;
				}

				case Views.ArticleDetails:
				{
					IDetailLineEx l = item as IDetailLineEx;
					if (l != null)
						article = l.Stat.Article;

					break;
				}

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}

			if (article == null)
				return;

			Analysis w = new Analysis(article);
			w.Owner = this;
			w.ShowDialog();
		}
		#endregion

		#region File

		/// <summary>
		/// 2 for a .xml path in any letter case, otherwise 1, matching the order of the entries in
		/// FileFilter.
		/// </summary>
		Int32 FilterIndex
		{
			get { return (Path.GetExtension(_Filepath).Equals(".xml", StringComparison.OrdinalIgnoreCase) ? 2 : 1); }
		}
		/// <summary>
		/// Tries the recent files in order and stops at the first that opens. It loops over a copy
		/// because FileOpen may remove a failing entry. If every file fails it starts an empty
		/// collection.
		/// </summary>
		private void OpenDefaultFile()
		{
			foreach (String recentFile in new List<String>(RecentFileList.RecentFiles))
			{
				if (FileOpen(recentFile, true))
					return;
			}

			FileNew();
		}

		/// <summary>
		/// Only sets a default path in a product folder under the roaming application data folder;
		/// no file is written until Save.
		/// </summary>
		private void FileNew()
		{
			String folder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
			folder = Path.Combine(folder, Common.ApplicationAttributes.ProductName);

			_Filepath = Path.Combine(folder, "ArticleRatings.bob");

			SetUsers(new Users());
		}

		private Boolean FileOpen()
		{
			OpenFileDialog dlg = new OpenFileDialog();
			dlg.Filter = FileFilter;
			dlg.FilterIndex = FilterIndex;

			if ((dlg.ShowDialog(this) != true))
				return false;

			return FileOpen(dlg.FileName, false);
		}

		/// <summary>
		/// The same xml.Read call handles every extension. On success the path goes to the recent
		/// list and becomes the current path. A failure shows the exception, and for a recent-list
		/// entry it offers to remove the entry; the return value tells OpenDefaultFile whether to
		/// try the next file.
		/// </summary>
		private Boolean FileOpen(String filepath, Boolean fromRecentFileList)
		{
			try
			{
				SetUsers(xml.Read(filepath));

				RecentFileList.InsertFile(filepath);
				_Filepath = filepath;
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Failed to open file", MessageBoxButton.OK, MessageBoxImage.Warning);

				if (fromRecentFileList)
				{
					if (MessageBoxResult.Yes == MessageBox.Show("Do you want to remove this file from the recent file list?", "Failed to open file", MessageBoxButton.YesNo, MessageBoxImage.Question))
						RecentFileList.RemoveFile(filepath);
				}

				return false;
			}
		}

		private Boolean FileSave()
		{
			return FileSave(_Filepath);
		}

		private Boolean FileSaveAs()
		{
			SaveFileDialog dlg = new SaveFileDialog();
			dlg.Filter      = FileFilter;
			dlg.FilterIndex = FilterIndex;
			dlg.FileName    = _Filepath;

			if ((dlg.ShowDialog(this) != true))
				return false;

			return FileSave(dlg.FileName);
		}

		/// <summary>
		/// Writes GetUsers(), so the "All Users" entry is never saved; every extension goes through
		/// xml.Write.
		/// </summary>
		private Boolean FileSave(String filepath)
		{
			try
			{
				Users users = GetUsers();
				xml.Write(filepath, users);

				RecentFileList.InsertFile(filepath);
				_Filepath = filepath;
				return true;
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString(), "Failed to save file", MessageBoxButton.OK, MessageBoxImage.Error);
				return false;
			}
		}
		#endregion
		#region Edit Delete

		/// <summary>
		/// Deletes by view. Authors removes the user by Id. Totals removes that date's stats from
		/// every article of SelectedUser. Articles and TotalDetails remove the article by URL from
		/// its user. ArticleDetails removes one stat, the only case with no confirmation. None does
		/// nothing.
		/// </summary>
		private void EditDelete()
		{
			switch (_View)
			{
				default:
				return;

				case Views.Authors:
				#region Delete user
				{
					IUserLineEx     l = grid.SelectedItem as IUserLineEx;
					if (l == null)
						return;

					User            u = l.User;
					if (u == null)
						return;

					if (MessageBoxResult.Yes != MessageBox.Show("Are you sure you want to remove '" + u.Name + "' ?", "Confimation", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
						return;

					// GetUsers returns a new collection of real users; SetUsers then adds "All
					// Users" again and restores the selection by Id.
					Users users = GetUsers();

					users.Remove(u.Id);
					SetUsers(users);
					break;
				}
				#endregion

				case Views.Totals:
				#region Delete stat (from all articles)
				{
					IDetailLineEx   l       = grid.SelectedItem as IDetailLineEx;
					if (l == null)
						return;

					User            user    = SelectedUser;
					if (user == null)
						return;

					DateTime        dt      = l.Stat.DateTime;
					if (MessageBoxResult.Yes != MessageBox.Show("Are you sure you want to remove all stats from '" + Common.Extensions.ToNormalDisplay(dt) + "' ?", "Confimation", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
						return;

					foreach (Article article in user.Articles.Values)
						article.Stats.Remove(dt);

					UpdateGridItemsSource();
					break;
				}
				#endregion

				case Views.TotalDetails:
				case Views.Articles:
				#region Delete article (and user if required)
				{
					IArticleLineEx  l       = grid.SelectedItem as IArticleLineEx;
					if (l == null)
						return;

					Article         article = l.Article;
					if (article == null)
						return;

					User            user    = article.User;
					if (user == null)
						return;
	
					if (MessageBoxResult.Yes != MessageBox.Show("Are you sure you want to remove '" + article.Name + "' ?", "Confimation", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
						return;

					user.Articles.Remove(article.Url);
					user.RaisePropertiesChanged();
					UpdateGridItemsSource();
					break;
				}
				#endregion

				case Views.ArticleDetails:
				#region Delete stat
				{
					IDetailLineEx   l       = grid.SelectedItem as IDetailLineEx;
					if (l == null)
						return;

					Article         article = SelectedArticle;
					if (article == null)
						return;

					article.Stats.Remove(l.Stat.DateTime);
					UpdateGridItemsSource();
					break;
				}
				#endregion
			}
		}
		#endregion

		/// <summary>
		/// Runs inside SetUsers when Users is assigned, before SetUsers sets SelectedUser itself.
		/// If the stored Glob.SelectedUserId names a loaded user, it opens that user's Articles;
		/// otherwise it selects the first combo box entry.
		/// </summary>
		private void Users_Changed(Object sender, EventArgs e)
		{
			Int32 userId = Glob.SelectedUserId.Int;
			User user = Users.Values.SingleOrDefault(u => u.Id == userId);

			if (user != null)
				SwapView(Views.Articles, user);
			else
				cbUsers.SelectedIndex = 0;
		}

		/// <summary>
		/// Saves a real user's Id to Glob, clears SelectedArticle, and resets to None for a null
		/// user or "All Users". None, Authors and the detail views go through SwapViews, whose
		/// guards still apply; TotalDetails stays as it is because SelectedArticle was just
		/// cleared. Totals and Articles only reload data for the new user.
		/// </summary>
		private void SelectedUser_Changed(Object sender, EventArgs e)
		{
			User u = SelectedUserInternal;
			Int32 userId = (u == null) ? 0 : u.Id;
			if (userId > 0)
				Glob.SelectedUserId.Set(userId);

			SelectedArticle = null;

			User selectedUser = SelectedUser;

			if ((selectedUser == null) || (selectedUser.Id < 0))
				_View = Views.None;

			switch (_View)
			{
				case Views.None:
				case Views.Authors:
				case Views.TotalDetails:
				case Views.ArticleDetails:
				SwapViews();
				break;

				case Views.Totals:
				case Views.Articles:
				UpdateGridItemsSource();
				break;

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}
		}

		private void grid_SelectedIndexChanged(Object sender, EventArgs e)
		{
		}

		/// <summary>
		/// The two checks run separately, so a line that implements both interfaces updates both
		/// the stat date and the article before the notifications are raised.
		/// </summary>
		private void grid_SelectedItemChanged(Object sender, EventArgs e)
		{
			ILineEx line = grid.SelectedItem as ILineEx;

			if (line == null)
				return;
			#region Check details
			IDetailLineEx dline = line as IDetailLineEx;
			if (dline != null)
				CurrentStatDateTime = dline.Stat.DateTime;
			#endregion
			#region Check article

			IArticleLineEx aline = line as IArticleLineEx;
			if (aline != null)
				SelectedArticle = aline.Article;

			#endregion

			RaiseSelectionPropertiesChanged();
		}

		#region Menu items / Recent Files
		private void RecentFileList_MenuClick(Object sender, Common.RecentFileList.MenuClickEventArgs e)
		{
			FileOpen(e.Filepath, true);
		}

		/// <summary>
		/// Toggles Totals and TotalDetails; ViewChanged sets the caption to match.
		/// </summary>
		private void btnTotals_Click(Object sender, RoutedEventArgs e)
		{
			SwapView((_View != Views.Totals) ? Views.Totals : Views.TotalDetails);
		}

		private void btnDetails_Click(Object sender, RoutedEventArgs e)
		{
			SwapView((_View != Views.Articles) ? Views.Articles : Views.ArticleDetails);
		}

		private void btnGetRatings_Click(Object sender, RoutedEventArgs e)
		{
			GetRatings();
		}

		private void btnAnalyse_Click(Object sender, RoutedEventArgs e)
		{
			Analyse();
		}

		/// <summary>
		/// Does nothing unless a debugger is attached.
		/// </summary>
		private void btnBreak_Click(Object sender, RoutedEventArgs e)
		{
			if (Debugger.IsAttached)
				Debugger.Break();
		}

		/// <summary>
		/// Turns the current relative URL into a full one and opens it through the shell; an empty
		/// result at either step does nothing, and a failure is shown to the user.
		/// </summary>
		private void btnBrowser_Click(Object sender, RoutedEventArgs e)
		{
			String url = CurrentUrl;
			if (String.IsNullOrEmpty(url))
				return;

			String fullUrl = CodeProject.FullUrl(url);
			if (String.IsNullOrEmpty(fullUrl))
				return;

			try
			{
				Process.Start(fullUrl);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Failed to open: '" + fullUrl + "'.\n\n" + ex.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
		}
		#endregion
		#region Users

		/// <summary>
		/// Runs Auto.Controller.Init before the "All Users" entry is added, and reads the current
		/// selection before Users is replaced. The caller's collection is changed by adding that
		/// entry. Assigning Users runs Users_Changed before the selection below is chosen.
		/// </summary>
		private void SetUsers(Users users)
		{
			Auto.Controller.Init(users);

			User selected = SelectedUserInternal;

			User all = new User(-1, "All Users");
			users.Add(all);

			Users = users;

			User newSelected = null;

			// The selection is matched by Id, not by reference, because after a file open or a
			// delete the User objects are new instances. The fallback order is the current
			// selection, then the stored Glob.SelectedUserId, then "All Users".
			if (selected != null)
				newSelected = Users.Values.SingleOrDefault(u => u.Id == selected.Id);

			if (newSelected == null)
			{
				Int32 userId = Glob.SelectedUserId.Int;
				newSelected = Users.Values.SingleOrDefault(u => u.Id == userId);
			}

			if (newSelected == null)
				newSelected = all;

			SelectedUser = newSelected;
		}

		/// <summary>
		/// Returns a new collection with only the users whose Id is above 0, leaving out the Id -1
		/// "All Users" entry; saving, deleting, downloads and cleaning all use it.
		/// </summary>
		private Users GetUsers()
		{
			Users users = new Users();

			foreach (User u in Users.Values)
			{
				if (u.Id > 0)
					users.Add(u);
			}

			return users;
		}
		#endregion
		#region Add user / Duplicated stats / Hide duplicates

		/// <summary>
		/// Quietly ignores an Id of zero or less, or one already present. The new user's name is
		/// its Id as text. After SetUsers it shows Authors with the new user selected.
		/// </summary>
		private void AddUser()
		{
			DlgUser dlg = new DlgUser();
			dlg.Owner = this;

			if ((dlg.ShowDialog() != true))
				return;

			Int32 id = dlg.Id;
			if (id <= 0)
				return;

			Users users = GetUsers();

			if (users.ContainsKey(id))
				return;

			User u = new User(id, id.ToString());

			users.Add(u);
			SetUsers(users);

			SwapView(Views.Authors, u);
		}

		/// <summary>
		/// Cleans according to the view: Authors cleans every real user, Totals, TotalDetails and
		/// Articles clean SelectedUser, and ArticleDetails cleans SelectedArticle. Each asks first
		/// and refreshes the grid afterwards.
		/// </summary>
		private void RemoveDuplicateStats()
		{
			switch (_View)
			{
				case Views.None:
				return;

				case Views.Authors:
				#region Clean all
				if (MessageBoxResult.Yes != MessageBox.Show("Do you want to clean all users?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
					return;

				Cleaner.Clean(GetUsers());
				break;
				#endregion

				case Views.Totals:
				case Views.TotalDetails:
				case Views.Articles:
				#region Clean User
				{
					User selected = SelectedUser;
					if (selected == null)
						return;

					if (MessageBoxResult.Yes != MessageBox.Show("Do you want to clean user: '" + selected.Name + "'?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
						return;

					Cleaner.Clean(selected);
					break;
				}
				#endregion

				case Views.ArticleDetails:
				#region Clean Article
				{
					Article selected = SelectedArticle;
					if (selected == null)
						return;

					if (MessageBoxResult.Yes != MessageBox.Show("Do you want to clean article: '" + selected.Name + "'?", "Confirm", MessageBoxButton.YesNoCancel, MessageBoxImage.Warning))
						return;

					Cleaner.Clean(selected);
					break;
				}
				#endregion

				default:
				throw new InvalidOperationException("Unknown view: " + _View);
			}
			UpdateGridItemsSource();
		}

		/// <summary>
		/// Flips the stored setting, copies it to the menu check mark, and rebuilds the grid.
		/// </summary>
		private void HideDuplicates()
		{
			_HideDuplicates.IsChecked = Glob.HideDuplicates = !Glob.HideDuplicates;
			UpdateGridItemsSource();
		}
		#endregion
		#region Edit options

		/// <summary>
		/// The grid is rebuilt only when the options dialog is accepted.
		/// </summary>
		private void EditOptions()
		{
			DlgOptions dlg = new DlgOptions();
			dlg.Owner = this;

			if (dlg.ShowDialog() == true)
				UpdateGridItemsSource();
		}
		#endregion
	}

}
