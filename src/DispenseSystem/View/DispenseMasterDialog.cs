/*
 * Base dialog for the dispense pendant screens that adds a dry-mode icon near the top-right corner
 * and keeps it in step with the dispense system's global state. The constructor falls back to a
 * new resource manager and a new DispenseSystem when either argument is null. It then builds the
 * icon, sets its visibility from IsDry and subscribes to SimulatedChanged. The handler marshals to
 * the dialog's thread, and Dispose unsubscribes before disposing the icon.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using ABB.Robotics.Tps.Resources;
using ABB.Robotics.Tps.Windows.Forms;

using ABB.Robotics.Taf.Base;

using ABB.Robotics.Controllers.ConfigurationDomain;

namespace ABB.Robotics.Processes.Dispense
{
    public class DispenseMasterDialog : ABB.Robotics.Tps.Windows.Forms.GTPUMasterDialog
    {
        #region fields

        protected TpsResourceManager _tpsRm;
        protected DispenseSystem _dispenseSystem;
        #endregion


        /// <summary>
        /// The icon is created by MyInitializeComponent and must exist before the constructor sets
        /// its visibility.
        /// </summary>
        protected ABB.Robotics.Tps.Windows.Forms.PictureBox _picDPdrymode;

        public DispenseMasterDialog(DispenseSystem dispenseSystem, TpsResourceManager tpsRm)
        {

            try
            {
                if (tpsRm != null)
                {
                    _tpsRm = tpsRm;
                }
                else
                {
                    // When no manager is passed, the texts and images are loaded from
                    // FlexPendantDispenseTexts.dll; MyInitializeComponent needs this manager to
                    // fetch the icon image.
                    _tpsRm = new TpsResourceManager("ABB.Robotics.Processes.Dispense.strings",
                                                               TafAssembly.Load("FlexPendantDispenseTexts.dll"));
                }

                if (dispenseSystem != null)
                {
                    _dispenseSystem = dispenseSystem;
                }
                else
                {
                    _dispenseSystem = new DispenseSystem();
                }

                // This call must come after _tpsRm is set and before the next line, which
                // dereferences _picDPdrymode.
                MyInitializeComponent();
                _picDPdrymode.Visible = _dispenseSystem.GlobalState.IsDry;
                _dispenseSystem.GlobalState.SimulatedChanged += new EventHandler(SimulatedChanged);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        private void MyInitializeComponent()
        {
            this._picDPdrymode = new ABB.Robotics.Tps.Windows.Forms.PictureBox();

            this._picDPdrymode.Location = new System.Drawing.Point(Width - 24, 2);
            this._picDPdrymode.Size = _tpsRm.GetImage("DPdry.png").Size;
            this._picDPdrymode.Image = _tpsRm.GetImage("DPdry.png");
            this.Controls.Add(this._picDPdrymode);
            this.Controls[this.Controls.IndexOf(this._picDPdrymode)].BringToFront();
        }

        #region Destructor
        /// <summary>
        /// The IsDisposed check keeps a second Dispose call from unsubscribing or disposing the
        /// icon again, while the base call still runs each time.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                // Check to see if Dispose has already been called.
                if (!this.IsDisposed)
                {
                    // If disposing equals true, dispose all managed
                    // and unmanaged resources.
                    if (disposing)
                    {
                        if (_dispenseSystem != null && _dispenseSystem.GlobalState != null)
                        {
                            // Removing a newly created delegate works because delegates compare
                            // equal by target and method. Without this step the global state would
                            // keep a reference to the dialog and keep calling into it.
                            _dispenseSystem.GlobalState.SimulatedChanged -= new EventHandler(SimulatedChanged);
                        }
                        if (_picDPdrymode != null)
                        {
                            _picDPdrymode.Dispose();
                            _picDPdrymode = null;
                        }
                    }
                }

                // Call base class implementation.
                base.Dispose(disposing);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        #endregion Destructor
        #region event handlers
        /// <summary>
        /// Event handler method to the simulation changed event.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected void SimulatedChanged(Object sender,
                                        EventArgs e)
        {
            // Invoke runs the update on the thread that owns the dialog and blocks until it
            // finishes, so the handler works whichever thread raises the event.
            this.Invoke(new EventHandler(_invoke_SimulatedChanged), new object[] { sender, e });
        }

        /// <summary>
        /// Event handler method to the simulation changed event.
        /// This method is invoked on the dialog's thread.
        /// It will show or hide the dry mode picture.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void _invoke_SimulatedChanged(Object sender,
                                        EventArgs e)
        {
            // IsDry is read when the event is handled rather than taken from the event arguments,
            // so the icon reflects the current state.
            _picDPdrymode.Visible = _dispenseSystem.GlobalState.IsDry;
        }
        #endregion event handlers
    }
}
