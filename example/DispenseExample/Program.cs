/*
 * Prints a snapshot of the dispense system's controller data to the console, then shows the
 * dispense master dialog on that same system. Main waits until the system reports Ready. It then
 * refreshes and prints each dispensing task, the global state, and every equipment's signals and
 * configured signal names. The system is disposed only after the dialog closes, so the dialog
 * works on a live system.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ABB.Robotics.Controllers.RapidDomain;
using ABB.Robotics.Processes.Dispense;

namespace DispenseExample
{
    /// <summary>
    /// Plays the pendant application's part: prints what the dispense system reads from the controller,
    /// then opens the dispense master dialog on it until the dialog is closed.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main()
        {
            DispenseSystem system = new DispenseSystem();
            // Polls every 10 ms with no timeout, so Main blocks here until the system reports
            // Ready.
            while (!system.Ready)
            {
                Thread.Sleep(10);
            }

            foreach (DispensingTask task in system.DispensingTasks)
            {
                // Refreshes the task's cached values from the controller, so the Current*
                // properties read below are up to date.
                task.UpdateTaskData();
                Console.WriteLine("Task {0}, program {1}: target {2}, bead {3}, equipment {4}, flow corrections {5} / {6}",
                    task.TaskName, task.ProgramName, task.CurrentTarget, task.CurrentBead, task.CurrentEq, task.CurrentCorrF1, task.CurrentCorrF2);
            }
            Console.WriteLine("Flow correction enabled: {0}", system.FlowCorrectionState);

            GlobalState state = system.GlobalState;
            state.UpdateGlobalData();
            Console.WriteLine("Mode {0}, executing {1}, dry {2}, global flow corrections {3} / {4}",
                state.OperatingMode, state.IsExecuting, state.IsDry, state.GlobalFl1Corr, state.GlobalFl2Corr);

            // Equipment numbers run from 1 to NoOfEqs while the Equipments list is zero-based,
            // hence no - 1; for example, equipment 1 is Equipments[0].
            for (int no = 1; no <= system.NoOfEqs; no++)
            {
                Equipment equipment = (Equipment)system.Equipments[no - 1];
                equipment.UpdateAllSignalValues();
                Console.WriteLine("Equipment {0}", system.GetCustomizedEquipmentName(no));
                foreach (EquipmentSignal signal in equipment.FlowSignals.Cast<EquipmentSignal>().Concat(equipment.GunSignals.Cast<EquipmentSignal>())
                    .Concat(new[] { equipment.ActiveSignal }).Concat(equipment.StatusSignals.Cast<EquipmentSignal>()))
                {
                    // An empty RealName makes the line show the signal's DefaultName instead.
                    Console.WriteLine("  {0} = {1}", signal.RealName.Length > 0 ? signal.RealName : signal.DefaultName, signal.Value);
                }
                Console.WriteLine("  configured signal names: {0}", string.Join(", ",
                    new SigNamesConfig(equipment.EqNo).ChangedSignals.Cast<ChangedSignal>().Select(c => c.physicalSignal)));
            }
            Console.WriteLine("equipdata is declared in {0}",
                SymbolSearch.FindDataTypeDefinition(system.SelectedDispensingTask.TaskName, "equipdata", SymbolSearchMethod.Block));

            // Application.Run blocks until the dialog closes, and only then is the system
            // disposed.
            Application.Run(new DispenseMasterDialog(system, null));
            system.Dispose();
        }
    }
}
