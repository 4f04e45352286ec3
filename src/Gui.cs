using System;
using System.Windows.Forms;

namespace Dorvara.Utilities
{
	public static class Gui
	{
		/// <summary>
		/// This clamps only the top-left corner into the virtual screen inset by the margin. Size
		/// is kept, so the far edge may still extend off-screen.
		/// </summary>
		public static void FitWithinScreenBounds(this Control control, int borderMargins = 0)
		{
			if (control.Bounds.X < borderMargins ||
				control.Bounds.Y < borderMargins ||
				control.Bounds.X > SystemInformation.VirtualScreen.Width - borderMargins ||
				control.Bounds.Y > SystemInformation.VirtualScreen.Height - borderMargins)
			{
				// Width and height of -1 are ignored because only Location is specified.
				control.SetBounds(
					Math.Min(Math.Max(control.Bounds.X, borderMargins), SystemInformation.VirtualScreen.Width - borderMargins),
					Math.Min(Math.Max(control.Bounds.Y, borderMargins), SystemInformation.VirtualScreen.Height - borderMargins),
					-1, -1, BoundsSpecified.Location);
			}
		}
	}
}
