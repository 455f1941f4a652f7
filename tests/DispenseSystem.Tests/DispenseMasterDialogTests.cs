/*
 * Checks the dispense master dialog's dry-mode picture. A dialog built with no system still holds
 * a single 20 by 20 picture. One built on an opened system places that picture near the top-right
 * corner and shows it only while GlobalState.IsDry is true. After that dialog is disposed, setting
 * the flag must still reach the RAPID variable dp_dry in DPUSER without going through the dialog.
 */
using System.Drawing;
using System.Linq;
using Xunit;
using PictureBox = ABB.Robotics.Tps.Windows.Forms.PictureBox;

namespace ABB.Robotics.Processes.Dispense.Tests
{
    public class DispenseMasterDialogTests
    {
        [Fact]
        public void DryModePictureShowsWhileTheSystemIsDry()
        {
            using (new SampleController())
            {
                using (DispenseMasterDialog own = new DispenseMasterDialog(null, null))
                {
                    own.Show();
                    Assert.Equal(new Size(20, 20), own.Controls.OfType<PictureBox>().Single().Image.Size);
                }

                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    using (DispenseMasterDialog dialog = new DispenseMasterDialog(system, null))
                    {
                        dialog.Show();
                        PictureBox picture = dialog.Controls.OfType<PictureBox>().Single();
                        Assert.Equal(picture.Image.Size, picture.Size);
                        Assert.Equal(new Point(dialog.Width - 24, 2), picture.Location);
                        Assert.False(picture.Visible);
                        system.GlobalState.IsDry = true;
                        Assert.True(picture.Visible);
                        system.GlobalState.IsDry = false;
                        Assert.False(picture.Visible);
                    }
                    // A change that still reached the disposed dialog would fail in its Invoke.
                    system.GlobalState.IsDry = true;
                    // The RAPID value is read back as its literal text, so the bool appears as
                    // TRUE.
                    Assert.Equal("TRUE", SampleController.ReadRapid("DPUSER", "dp_dry"));
                }
            }
        }
    }
}
