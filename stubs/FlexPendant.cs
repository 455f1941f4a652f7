// Stand-in for the FlexPendant host (ABB.Robotics.Tps, ABB.Robotics.Taf): just the host's part that the
// dispense views use, on plain Windows Forms. Not the maker's code.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Resources;

namespace ABB.Robotics.Tps.Windows.Forms
{
    /// <summary>
    /// Stands for the pendant's dialog: a plain Form.
    /// </summary>
    public class GTPUMasterDialog : System.Windows.Forms.Form
    {
    }

    public class PictureBox : System.Windows.Forms.PictureBox
    {
    }
}

namespace ABB.Robotics.Tps.Resources
{
    public class TpsResourceManager : ResourceManager
    {
        public TpsResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
        {
        }

        /// <summary>
        /// Gets the image embedded under that name in the resource assembly.
        /// </summary>
        public Image GetImage(string name)
        {
            using (Stream stream = MainAssembly.GetManifestResourceStream(name))
            {
                return new Bitmap(Image.FromStream(stream));
            }
        }
    }
}

namespace ABB.Robotics.Taf.Base
{
    public static class TafAssembly
    {
        /// <summary>
        /// Loads the named assembly from the program's folder.
        /// </summary>
        public static Assembly Load(string name)
        {
            return Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        }
    }
}
