/*
 * Saves and restores a form's window state alongside the bounds kept by ControlPosition; a
 * minimized or maximized form saves only its state, so the stored normal bounds stay untouched.
 */
using System.Windows.Forms;

namespace Common
{
	internal class FormPosition: ControlPosition
	{
		#region Constructors

		public FormPosition(Form form): base(form)
		{}
		#endregion 

		#region Overridden methods

		public override void Save()
		{
			if(Form != null) {
				FormWindowState ws = Form.WindowState;

				Settings.Set(Key, "WindowState", (int) ws);
				if(ws != FormWindowState.Normal)
					return;
			}
			base.Save();
		}

		public override void Restore()
		{
			base.Restore();
			if(Form != null)
				Form.WindowState = (FormWindowState) Settings.Get(Key, "WindowState", (int) FormWindowState.Normal);
		}
		#endregion
	}
}
