/*
 * Dialog asking for a numeric id: Id parses the text box and gives 0 for any text that is not a
 * valid integer, and OK closes with DialogResult true.
 */
using System.Windows;

namespace ArticleRatings
{
	/// <summary>
	/// Interaction logic for DlgUser.xaml
	/// </summary>
	public partial class DlgUser: Window
	{
		#region Public properties

		public int Id
		{
			get {
				int i = 0;
				if(int.TryParse(_Id.Text, out i))
					return i;
				return 0;
			}
		}
		#endregion

		#region Constructors

		public DlgUser()
		{
			InitializeComponent();

			_Ok.Click += delegate(object s, RoutedEventArgs e) {
				DialogResult = true;
				Close       ();
			};
			_Id.Focus();
		}
		#endregion
	}
}
