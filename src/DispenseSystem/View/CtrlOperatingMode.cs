using System.Windows.Forms;

namespace ABB.Robotics.Processes.Dispense
{
    /// <summary>
    /// Only two modes are declared; Auto is the default value, 0.
    /// </summary>
    public enum CtrlOperatingMode
    {
        /// <summary>
        /// Controller in Auto mode
        /// </summary>
        Auto,

        /// <summary>
        /// Controller in Manual mode
        /// </summary>
        Manual
    }
}
