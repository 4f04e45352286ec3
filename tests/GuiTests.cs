/*
 * Checks FitWithinScreenBounds, which moves a control back onto the virtual screen with a margin
 * while keeping its size.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace Dorvara.Utilities.Tests {
	// Needs an X display: run under xvfb-run.
	public class GuiTests {
		[Fact]
		public void BringsControlsBackOnScreenKeepingTheirSize() {
			var screen = SystemInformation.VirtualScreen;
			using (var form = new Form { StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(-50, -30, 200, 100) })
			using (var button = new Button { Bounds = new Rectangle(screen.Width + 5, 40, 60, 20) }) {
				form.FitWithinScreenBounds(10);
				// The form at (-50, -30) moves to the 10-pixel margin; one already inside stays
				// put.
				Assert.Equal(new Rectangle(10, 10, 200, 100), form.Bounds);
				form.Bounds = new Rectangle(100, 80, 200, 100);
				form.FitWithinScreenBounds(10);
				Assert.Equal(new Rectangle(100, 80, 200, 100), form.Bounds);
				button.FitWithinScreenBounds(10);
				// For the button only its left edge is pulled back: screen.Width + 5 becomes
				// screen.Width - 10.
				Assert.Equal(new Rectangle(screen.Width - 10, 40, 60, 20), button.Bounds);
			}
		}
	}
}
