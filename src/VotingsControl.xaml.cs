/*
 * User control that only loads its XAML-defined content, with no added code-behind logic.
 */
using System.Windows;
using System.Windows.Controls;

namespace ArticleRatings {
  public partial class VotingsControl : UserControl {
    public VotingsControl() {
      InitializeComponent();
    }
  }
}
