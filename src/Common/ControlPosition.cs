using System.Windows.Forms;

namespace Common
{
	/// <summary>
	/// The Windows Forms counterpart of WPFPositionPersister: the outermost Form above the control
	/// gets its stored bounds back when it loads, and they are saved again when it closes.
	/// </summary>
	internal class ControlPosition: PositionPersister<Control, Form>
	{
		#region Constructors

		public ControlPosition(Control control): base(control)
		{
			for(Control p = control; p != null; p = p.Parent) {
				if(p is Form) Form = (Form) p;
			}

			Form.Load        += (s, e) => Restore();
			Form.FormClosing += (s, e) => Save();
		}
		#endregion

		#region Overridden properties

		protected override System.Windows.Rect Position
		{
			get { return new System.Windows.Rect(Form.Left, Form.Top, Form.Width, Form.Height); }
			set { Form.Bounds = new System.Drawing.Rectangle((int) value.X, (int) value.Y, (int) value.Width, (int) value.Height); }
		}
		#endregion
	}
}
