/*
 * Runs DispenseSystem against the sample virtual controller. It checks which RAPID tasks count as
 * dispensing tasks, which equipments are listed with their names and signals, how the
 * flow-correction state is read, and how ReadEquipmentSignals reports readiness through
 * ReadyChanged. Each test makes its own SampleController and edits that sample's cfg or module
 * files before the system is opened.
 */
using System.Linq;
using ABB.Robotics.Controllers;
using Xunit;

namespace ABB.Robotics.Processes.Dispense.Tests
{
    public class DispenseSystemTests
    {
        [Fact]
        public void FindsTheDispensingTaskAndVisibleEquipmentsAndReadsTheirSignals()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            {
                // The sample has one dispensing task, T_ROB1, and the selected task is the very
                // object at index 0 of DispensingTasks.
                Assert.Equal(1, system.NoOfDpTasks);
                Assert.Equal("T_ROB1", system.SelectedDispensingTask.TaskName);
                Assert.Same(system.DispensingTasks[0], system.SelectedDispensingTask);
                // GuiConfigs holds one entry per listed equipment, numbered from 1, and NoOfEqs
                // equals that count.
                Assert.Equal(new[] { 1, 2 }, system.GuiConfigs.Cast<GuiConfig_Equipment>().Select(g => g.EqNo));
                Assert.Equal(2, system.NoOfEqs);
                // By default the equipment number is put in front, as in "1 - Glue"; passing false
                // gives the bare name.
                Assert.Equal("1 - Glue", system.GetCustomizedEquipmentName(1));
                Assert.Equal("Sealer", system.GetCustomizedEquipmentName(2, false));
                // CompareNames ignores case. "Sealer" must sort after "glue", which an ordinal
                // case-sensitive comparison would not give, since 'S' (83) comes before 'g' (103).
                Assert.Equal(0, system.CompareNames("glue", "GLUE"));
                Assert.True(system.CompareNames("Sealer", "glue") > 0);
                // The sample's DPUSER declares dp_fl_corr_en as FALSE, so flow correction reads
                // off here.
                Assert.False(system.FlowCorrectionState);
                // Each equipment must have at least one flow signal and one gun signal, an active
                // signal, and exactly two status signals.
                foreach (Equipment equipment in system.Equipments)
                {
                    Assert.NotEmpty(equipment.FlowSignals);
                    Assert.NotEmpty(equipment.GunSignals);
                    Assert.NotNull(equipment.ActiveSignal);
                    Assert.Equal(2, equipment.StatusSignals.Count);
                }

                object ready = null;
                // ReadyChanged passes the readiness as its sender, a boxed bool, so the handler
                // keeps the sender and the assert compares it with true.
                system.ReadyChanged += (sender, e) => ready = sender;
                system.ReadEquipmentSignals(null);
                Assert.Equal(true, ready);
            }
        }

        [Fact]
        public void ABackgroundReadThatFailsTellsTheGuiItIsNotReady()
        {
            using (SampleController sample = new SampleController())
            {
                // A flow signal configured on a digital signal can't be created.
                sample.Edit("SYSPAR/PROC.cfg", "-ao_flow1 \"aoGlueFlow\"", "-ao_flow1 \"doGlueActive\"");
                using (DispenseSystem system = new DispenseSystem())
                {
                    object ready = null;
                    system.ReadyChanged += (sender, e) => ready = sender;
                    system.ReadEquipmentSignals(null);
                    // A failed read both raises ReadyChanged with false and leaves Ready false.
                    Assert.Equal(false, ready);
                    Assert.False(system.Ready);
                }
            }
        }

        [Fact]
        public void OnlyRobotTasksWithTheBaseModuleDispense()
        {
            using (SampleController sample = new SampleController())
            {
                // Each added task meets only part of what the test name asks. T_ROB2 has a main
                // routine but no DPBASE module, and T_PLC has a DPBASE module. Neither may be
                // listed next to T_ROB1.
                sample.Write("RAPID/T_ROB2/MainModule.mod", "MODULE MainModule\n  PROC main()\n  ENDPROC\nENDMODULE\n");
                sample.Write("RAPID/T_PLC/DPBASE.mod", "MODULE DPBASE\n  PERS num cur_equipment := 0;\nENDMODULE\n");
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    Assert.Equal(new[] { "T_ROB1" }, system.DispensingTasks.Cast<DispensingTask>().Select(t => t.TaskName));
                }
            }
        }

        [Fact]
        public void FlowCorrectionIsOnWhenTheProgramHasNoSwitchForIt()
        {
            using (SampleController sample = new SampleController())
            {
                // The declaration is removed outright rather than set to TRUE, so flow correction
                // counts as on because the switch is missing.
                sample.Edit("RAPID/T_ROB1/DPUSER.mod", "PERS bool dp_fl_corr_en := FALSE;", string.Empty);
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    Assert.True(system.FlowCorrectionState);
                }
            }
        }
    }
}
