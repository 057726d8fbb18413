/*
 * Options dialog that fills its controls from the shared Glob sound and proxy settings, and saves
 * them back only when OK is clicked before closing with a true result.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace ArticleRatings {
  public partial class DlgOptions : Window {
    public DlgOptions() {
      InitializeComponent();

      _PlaySounds.IsChecked = Glob.PlaySounds.Bool;
      _ProxyAddress.Text = Glob.ProxyAddress.String;
      _ProxyUsername.Text = Glob.ProxyUsername.String;
      // A PasswordBox exposes its content through Password, not Text.
      _ProxyPassword.Password = Glob.ProxyPassword;
      _Ok.Click += _Ok_Click;
    }

    void _Ok_Click(object sender, RoutedEventArgs args) {
      Glob.PlaySounds.Set((bool)_PlaySounds.IsChecked);
      Glob.ProxyAddress.Set(_ProxyAddress.Text);
      Glob.ProxyUsername.Set(_ProxyUsername.Text);
      Glob.ProxyPassword = _ProxyPassword.Password;
      DialogResult = true;

      Close();
    }
  }
}
