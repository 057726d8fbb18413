/*
 * Shows one article's statistics in a grid and runs a long analysis of it through the static
 * Analyser, whose Progress and Finished events drive two progress bars, a status text and the
 * Analyze/Cancel button. Handlers join those static events on Loaded and leave them on Unloaded.
 * Every Refresh rebuilds the grid's view from the article's stats, whether it comes from F5, a
 * finished run or a toggled exclusion. The window must be built through the Article constructor
 * and given an Owner before it loads.
 */
namespace ArticleRatings
{
    using System;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using Xceed.Wpf.DataGrid;

    /// <summary>
    /// Interaction logic for Analysis.xaml
    /// </summary>
    public partial class Analysis : Window
    {
        public static readonly DependencyProperty GridItemsSourceProperty =
            DependencyProperty.Register("GridItemsSource", typeof(DataGridCollectionView), typeof(Analysis), new PropertyMetadata(null));

        public DataGridCollectionView GridItemsSource
        {
            get { return (DataGridCollectionView)GetValue(GridItemsSourceProperty); }
            set { SetValue(GridItemsSourceProperty, value); }
        }

        public static readonly DependencyProperty AnalysisTextProperty =
            DependencyProperty.Register("AnalysisText", typeof(string), typeof(Analysis), new PropertyMetadata(null));

        public string AnalysisText
        {
            get { return (string)GetValue(AnalysisTextProperty); }
            set { SetValue(AnalysisTextProperty, value); }
        }

        private Article Article { get; set; }

        public Analysis()
        {
            this.InitializeComponent();
            this.InputBindings.Add(new InputBinding(ApplicationCommands.Stop, new KeyGesture(Key.B, ModifierKeys.Control)));
            this.InputBindings.Add(new InputBinding(NavigationCommands.Refresh, new KeyGesture(Key.F5)));
            this.CommandBindings.Add(new CommandBinding(ApplicationCommands.Stop, delegate(object target, ExecutedRoutedEventArgs e) { }));
            this.CommandBindings.Add(new CommandBinding(NavigationCommands.Refresh, delegate(object target, ExecutedRoutedEventArgs e) { Refresh(); }));
            this.Loaded += new RoutedEventHandler(Analysis_Loaded);
            this.Unloaded += new RoutedEventHandler(Analysis_Unloaded);
            this.btnAnalyse.Click += new RoutedEventHandler(btnAnalyse_Click);
        }

        void Analysis_Loaded(object sender, RoutedEventArgs e)
        {
            // Opens over its owner with the same position and size, so Owner must be set before
            // the window loads.
            this.Left = this.Owner.Left;
            this.Top = this.Owner.Top;
            this.Width = this.Owner.Width;
            this.Height = this.Owner.Height;
            // Analyser's events are static, so they keep this window reachable until Unloaded
            // removes the handlers; subscribing here pairs the subscription with the window's
            // visible lifetime.
            Analyser.Progress += new EventHandler<Analyser.ProgressEventArgs>(this.Analyser_Progress);
            Analyser.Finished += new EventHandler<Analyser.FinishedEventArgs>(this.Analyser_Finished);
            this.SetAnalyseButton();
        }

        /// <summary>
        /// Maps Analyser's state to the button: idle gives an enabled Analyze, running gives an
        /// enabled Cancel, and a pending cancel disables it so Cancel can't be sent twice.
        /// </summary>
        private void SetAnalyseButton()
        {
            if (!Analyser.Working)
            {
                this.btnAnalyse.Content = "Analyze";
                this.btnAnalyse.IsEnabled = true;
            }
            else if (!Analyser.Cancelling)
            {
                this.btnAnalyse.Content = "Cancel";
                this.btnAnalyse.IsEnabled = true;
            }
            else
            {
                this.btnAnalyse.Content = "Cancelling...";
                this.btnAnalyse.IsEnabled = false;
            }
        }

        void Analysis_Unloaded(object sender, RoutedEventArgs e)
        {
            Analyser.Progress -= new EventHandler<Analyser.ProgressEventArgs>(this.Analyser_Progress);
            Analyser.Finished -= new EventHandler<Analyser.FinishedEventArgs>(this.Analyser_Finished);
        }

        private void Analyser_Finished(object sender, Analyser.FinishedEventArgs e)
        {
            this.SetAnalyseButton();
            // A cancelled run leaves the bars where they stopped; only a completed run fills both
            // and clears the status text.
            if (!Analyser.Cancelling)
            {
                this.ProgressOverall.Value = 100;
                this.ProgressDetails.Value = 100;
                this.AnalysisText = null;
            }
            this.Refresh();
        }

        private void btnAnalyse_Click(object sender, RoutedEventArgs e)
        {
            // One button toggles: when idle it starts an analysis of this window's article, and
            // while running it asks for a cancel; the label is then updated to the new state.
            if (!Analyser.Working)
            {
                Analyser.Analyse(this.Article);
            }
            else
            {
                Analyser.Cancel();
            }
            this.SetAnalyseButton();
        }

        /// <summary>
        /// It is possible for events from an older
        /// request to arrive after the request
        /// has been cancelled and restarted.
        /// So update progress whenever we receive it,
        /// ignoring whether it belongs to a cancelled request.
        /// </summary>
        private void Analyser_Progress(object sender, Analyser.ProgressEventArgs e)
        {
            // Widening to long before multiplying keeps 100 times a large index from overflowing
            // int; the division is integral, so index 3 of 8 gives 300 / 8 = 37.
            this.ProgressDetails.Value = 100 * (long)e.StatIndex / e.StatCount;
            // The overall bar jumps to a fixed third for each stage, and any stage other than
            // these two throws.
            switch (e.Stage)
            {
                case Analyser.Stage.FindingPossibles:
                    this.ProgressOverall.Value = 33;
                    // N0 formats with group separators and no decimals, so 1234567 shows as
                    // 1,234,567 under an English culture.
                    this.AnalysisText = e.StatIndex + " / " + e.StatCount + " : " + 
                        e.Last.ToString("N0") + " * 20^" + e.Votes.ToString("N0") + " = " + e.Work.ToString("N0");
                    break;
                case Analyser.Stage.CullingHistory:
                    this.ProgressOverall.Value = 66;
                    this.AnalysisText = e.StatIndex + " / " + e.StatCount + " : " + 
                        e.Prev.ToString("N0")+ " * " + e.This.ToString("N0") + " = " + e.Work.ToString("N0");
                    break;
                default:
                    throw new InvalidOperationException("Unkown Stage: '" + e.Stage + "'.");
            }
        }

        public Analysis(Article article) : this()
        {
            // The chained assignment makes the article both the binding context and the source
            // that the grid and the analysis use.
            this.DataContext = this.Article = article;
            this.UpdateGridItemsSource();
        }

        private void UpdateGridItemsSource()
        {
            // Each call wraps the current stats in a new view that replaces the previous one.
            var source = this.Article.Stats.LineExEnumerableHideDuplicates;
            var view = new DataGridCollectionView(source);
            view.ItemProperties.Add(new DataGridItemProperty("DateTime", "DateTime", typeof(DateTime), true));
            this.GridItemsSource = view;
        }

        /// <summary>
        /// Calls take effect only in builds that define DEBUG, and even then they stop only when a
        /// debugger is attached.
        /// </summary>
        [Conditional("DEBUG")]
        void Break()
        {
            if (Debugger.IsAttached) Debugger.Break();
        }

        void Refresh()
        {
            this.UpdateGridItemsSource();
        }

        void Excluded_Click(object sender, RoutedEventArgs e)
        {
            // The sender's DataContext must be a Voting or the next line throws; its exclusion
            // flag flips and the grid is rebuilt to show it.
            var voting = (sender as FrameworkElement).DataContext as Voting;
            voting.UserExcluded = !voting.UserExcluded;
            this.Refresh();
        }
    }
}
