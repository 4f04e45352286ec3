/*
 * Extension method that moves a control back inside the virtual screen, which spans all monitors,
 * inset by an optional margin.
 */
using System;
using System.Windows.Forms;

namespace Dorvara.Utilities
{
	public static class Gui
	{
		public static void FitWithinScreenBounds(this Control control, int borderMargins = 0)
		{
			if (control.Bounds.X < SystemInformation.VirtualScreen.Left + borderMargins ||
				control.Bounds.Y < SystemInformation.VirtualScreen.Top + borderMargins ||
				control.Bounds.X > SystemInformation.VirtualScreen.Right - borderMargins ||
				control.Bounds.Y > SystemInformation.VirtualScreen.Bottom - borderMargins)
			{
				// Only the location changes, because BoundsSpecified.Location makes the -1 sizes
				// ignored. With a left edge of 0 and a margin of 10, an X of -50 becomes 10.
				control.SetBounds(
					Math.Min(Math.Max(control.Bounds.X, SystemInformation.VirtualScreen.Left + borderMargins), SystemInformation.VirtualScreen.Right - borderMargins),
					Math.Min(Math.Max(control.Bounds.Y, SystemInformation.VirtualScreen.Top + borderMargins), SystemInformation.VirtualScreen.Bottom - borderMargins),
					-1, -1, BoundsSpecified.Location);
			}
		}
	}
}
