/*
 * Checks DispensingTask, GlobalState and SymbolSearch against a fresh copy of the sample virtual
 * controller in each test. The SampleController is always created before the DispenseSystem,
 * because its constructor points VIRTUAL_CONTROLLER at the copy. Because the using blocks are
 * nested, the system is disposed before the copied folder is deleted. RAPID-side changes are
 * simulated with WriteRapid through separate controller handles. Event handlers append strings to
 * a list, so one assertion checks both which events fired and their order.
 */
using System.Collections.Generic;
using ABB.Robotics.Controllers;
using ABB.Robotics.Controllers.RapidDomain;
using Xunit;

namespace ABB.Robotics.Processes.Dispense.Tests
{
    public class TaskAndGlobalStateTests
    {
        [Fact]
        public void TaskDataFollowsTheDispenseProgram()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            {
                // UpdateTaskData must run first; the expected values are whatever the unedited
                // sample modules hold.
                DispensingTask task = system.SelectedDispensingTask;
                task.UpdateTaskData();
                Assert.Equal(new[] { "p20", "Door_seam", "1", "95", "110" },
                    new[] { task.CurrentTarget, task.CurrentBead, task.CurrentEq, task.CurrentCorrF1, task.CurrentCorrF2 });
                Assert.Equal("MainModule", task.ProgramName);

                List<string> raised = new List<string>();
                // Each handler reads the property when the event fires, so the recorded text also
                // shows that the property was already updated at that moment.
                task.TargetChanged += (s, e) => raised.Add("target " + task.CurrentTarget);
                task.BeadChanged += (s, e) => raised.Add("bead " + task.CurrentBead);
                task.EquipmentChanged += (s, e) => raised.Add("equipment " + task.CurrentEq);
                task.Subscribe();
                SampleController.WriteRapid("DPBASE", "int_dp_posname", "\"p30\"");
                SampleController.WriteRapid("DPBASE", "cur_bead", "\"Roof_seam\"");
                SampleController.WriteRapid("DPBASE", "cur_equipment", "2");
                // After UnSubscribe, the writes of p40 and equipment 1 must add nothing, so the
                // list holds exactly the three subscribed changes, in write order.
                task.UnSubscribe();
                SampleController.WriteRapid("DPBASE", "int_dp_posname", "\"p40\"");
                SampleController.WriteRapid("DPBASE", "cur_equipment", "1");
                Assert.Equal(new[] { "target p30", "bead Roof_seam", "equipment 2" }, raised);
            }
        }

        [Fact]
        public void TaskDataKeepsTheLastTargetAndReadsCorrectionsOnlyWithAnEquipment()
        {
            using (SampleController sample = new SampleController())
            {
                // Edit asserts that the old text is present, so a change to the sample module
                // fails here rather than giving a misleading result later. The edit is made before
                // OpenSystem so that the system reads equipment 0 from the start.
                sample.Edit("RAPID/T_ROB1/DPBASE.mod", "cur_equipment := 1", "cur_equipment := 0");
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    DispensingTask task = system.SelectedDispensingTask;
                    task.UpdateTaskData();
                    // Writing an empty target name and updating again must leave CurrentTarget at
                    // the previous "p20".
                    SampleController.WriteRapid("DPBASE", "int_dp_posname", "\"\"");
                    task.UpdateTaskData();
                    Assert.Equal("p20", task.CurrentTarget);
                    Assert.Equal("0", task.CurrentEq);
                    // With equipment 0, both corrections come back as empty strings rather than
                    // numbers.
                    Assert.Equal(string.Empty, task.CurrentCorrF1);
                    Assert.Equal(string.Empty, task.CurrentCorrF2);
                }
            }
        }

        [Fact]
        public void GlobalStateFollowsModeExecutionAndGlobalData()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            using (Controller controller = new Controller())
            {
                GlobalState state = system.GlobalState;
                List<string> raised = new List<string>();
                state.OperatingModeChanged += (s, e) => raised.Add(state.OperatingMode.ToString());
                state.ExecutionStatusChanged += (s, e) => raised.Add("executing " + state.IsExecuting);
                // The sample controller starts in Auto with the program stopped.
                Assert.Equal(CtrlOperatingMode.Auto, state.OperatingMode);
                Assert.False(state.IsExecuting);
                // ManualReduced and ManualFullSpeed both surface as Manual. Each of the three mode
                // writes raises one event, giving Manual, Auto, Manual.
                controller.OperatingMode = ControllerOperatingMode.ManualReduced;
                controller.OperatingMode = ControllerOperatingMode.Auto;
                controller.OperatingMode = ControllerOperatingMode.ManualFullSpeed;
                controller.Rapid.ExecutionStatus = ExecutionStatus.Running;
                controller.Rapid.ExecutionStatus = ExecutionStatus.Stopped;
                Assert.Equal(new[] { "Manual", "Auto", "Manual", "executing True", "executing False" }, raised);

                // These values are asserted only after an explicit UpdateGlobalData call.
                SampleController.WriteRapid("DPUSER", "dp_dry", "TRUE");
                SampleController.WriteRapid("DPUSER", "dp_fl1_corr", "90");
                SampleController.WriteRapid("DPUSER", "dp_fl2_corr", "110");
                state.UpdateGlobalData();
                Assert.True(state.IsDry);
                Assert.Equal(90, state.GlobalFl1Corr);
                Assert.Equal(110, state.GlobalFl2Corr);
            }
        }

        [Fact]
        public void GlobalStateStartsFromTheControllersModeAndExecution()
        {
            using (new SampleController())
            {
                // The handle is disposed before the system opens, so the expected Manual and
                // executing state can only come from the initial read, not from events.
                using (Controller controller = new Controller())
                {
                    controller.OperatingMode = ControllerOperatingMode.ManualFullSpeed;
                    controller.Rapid.ExecutionStatus = ExecutionStatus.Running;
                }
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    Assert.Equal(CtrlOperatingMode.Manual, system.GlobalState.OperatingMode);
                    Assert.True(system.GlobalState.IsExecuting);
                }
            }
        }

        [Fact]
        public void DryModeAndGlobalCorrectionsAreWrittenToTheProgram()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            {
                GlobalState state = system.GlobalState;
                List<string> raised = new List<string>();
                state.SimulatedChanged += (s, e) => raised.Add("dry " + state.IsDry);
                state.Corr1Changed += (s, e) => raised.Add("corr1 " + state.GlobalFl1Corr);
                state.Corr2Changed += (s, e) => raised.Add("corr2 " + state.GlobalFl2Corr);

                // Each setter writes to DPUSER immediately, as the separate ReadRapid handles
                // confirm. Setting IsDry raises SimulatedChanged ("dry True"), while setting the
                // corrections to 80 and 120 raises no event.
                state.IsDry = true;
                state.GlobalFl1Corr = 80;
                state.GlobalFl2Corr = 120;
                Assert.Equal(new[] { "TRUE", "80", "120" }, new[] {
                    SampleController.ReadRapid("DPUSER", "dp_dry"),
                    SampleController.ReadRapid("DPUSER", "dp_fl1_corr"),
                    SampleController.ReadRapid("DPUSER", "dp_fl2_corr") });

                // Only while subscribed do controller-side writes raise Corr1Changed and
                // Corr2Changed, recording 70 and 130. The later sets to 60 and 140 add nothing.
                state.SubscribeToCtrlEvents();
                SampleController.WriteRapid("DPUSER", "dp_fl1_corr", "70");
                SampleController.WriteRapid("DPUSER", "dp_fl2_corr", "130");
                state.UnSubscribeToCtrlEvents();
                state.GlobalFl1Corr = 60;
                state.GlobalFl2Corr = 140;
                Assert.Equal(new[] { "dry True", "corr1 70", "corr2 130" }, raised);
            }
        }

        [Fact]
        public void SymbolSearchFindsDataAndTheModulesDeclaringTypes()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            {
                // A match needs both the data type and the name to match.
                using (RapidData dry = SymbolSearch.FindRapidData("T_ROB1", "bool", "dp_dry"))
                {
                    Assert.Equal("FALSE", dry.Value.ToString());
                }
                // A missing name returns null, and so does an existing name with the wrong type.
                Assert.Null(SymbolSearch.FindRapidData("T_ROB1", "bool", "dp_wet"));
                Assert.Null(SymbolSearch.FindRapidData("T_ROB1", "num", "dp_dry"));
                // Returns the module that declares the record type, or null when the Block search
                // finds no declaration.
                Assert.Equal("DPBASE", SymbolSearch.FindDataTypeDefinition("T_ROB1", "dpintdata", SymbolSearchMethod.Block));
                Assert.Equal("DPUSER", SymbolSearch.FindDataTypeDefinition("T_ROB1", "equipdata", SymbolSearchMethod.Block));
                Assert.Null(SymbolSearch.FindDataTypeDefinition("T_ROB1", "beaddata", SymbolSearchMethod.Block));
            }
        }
    }
}
