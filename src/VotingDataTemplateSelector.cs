/*
 * Chooses how a statistic row's votings are shown: one template when there is no list, a list
 * template under 50 entries, and a count template otherwise. It reads the row from the container's
 * parent DataContext rather than from the item passed in. It looks each template up by resource
 * key once and caches it on this selector.
 */
namespace ArticleRatings
{
    using System.Collections.Generic;
    using System.Windows;
    using System.Windows.Controls;

    class VotingDataTemplateSelector : DataTemplateSelector
    {
        private DataTemplate _NullTemplate = null;
        private DataTemplate _ListTemplate = null;
        private DataTemplate _CountTemplate = null;

        public VotingDataTemplateSelector()
        {
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            FrameworkElement containerElement = container as FrameworkElement;
            FrameworkElement parentElement = containerElement.Parent as FrameworkElement;
            var detailLine = parentElement.DataContext as IDetailLineEx;
            // Votings held in any form other than a List<Voting> take the null branch, just like
            // missing ones.
            List<Voting> votings = detailLine.Stat.Votings as List<Voting>;
            if (votings == null)
            {
                if (_NullTemplate == null)
                {
                    _NullTemplate = containerElement.FindResource("VotingsNullTemplate") as DataTemplate;
                }
                return _NullTemplate;
            }
            else if (votings.Count < 50)
            {
                if (_ListTemplate == null)
                {
                    _ListTemplate = containerElement.FindResource("VotingsListTemplate") as DataTemplate;
                }
                return _ListTemplate;
            }
            else 
            { 
                if (_CountTemplate == null)
                {
                    _CountTemplate = containerElement.FindResource("VotingsCountTemplate") as DataTemplate;
                }
                return _CountTemplate;
            }
        }
    }
}
