/*
 * Checks how each Equipment builds its flow, gun, active and status signals from the sample
 * controller's PROC and EIO configuration, and how those signals follow and write the controller's
 * I/O. A signal is shown as DefaultName=RealName: the default name is built from the equipment
 * number, and the real name is the configured I/O signal, or empty when none is set. The tests
 * drive the I/O through a separate Controller handle on the same folder, which shares signal
 * values with the system. Some tests edit cfg files before opening to cover a missing signal, a
 * single-bit group and SigNamesConfig.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ABB.Robotics.Controllers;
using ABB.Robotics.Controllers.IOSystemDomain;
using Xunit;

namespace ABB.Robotics.Processes.Dispense.Tests
{
    public class EquipmentSignalTests
    {
        /// <summary>
        /// Turns a whole list into comparable strings; a signal with no configured name shows
        /// nothing after the equals sign, as in "aoEqu1F2=".
        /// </summary>
        private static string[] Names(IEnumerable signals)
        {
            return signals.Cast<EquipmentSignal>().Select(s => s.DefaultName + "=" + s.RealName).ToArray();
        }

        [Fact]
        public void EquipmentsHaveTheSignalsTheirConfigurationNames()
        {
            using (new SampleController())
            {
                // The flow value is written through another handle before the system opens, so the
                // 42 read back below comes from the shared controller state.
                using (Controller controller = new Controller())
                {
                    ((AnalogSignal)controller.IOSystem.GetSignal("aoGlueFlow")).Value = 42f;
                }
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    Equipment glue = (Equipment)system.Equipments[0];
                    Equipment sealer = (Equipment)system.Equipments[1];
                    Assert.Equal(new[] { "aoEqu1F1=aoGlueFlow", "aoEqu1F2=" }, Names(glue.FlowSignals));
                    FlowSignal flow = (FlowSignal)glue.FlowSignals[0];
                    // The 42 set earlier is seen, and the range for this signal is 0 to 100.
                    Assert.Equal(new[] { 42f, 0f, 100f }, new[] { flow.Value, flow.MinValue, flow.MaxValue });
                    // The glue guns use their default names as real names. There are three of
                    // them, which matches NoOfGuns.
                    Assert.Equal(new[] { "doEqu1Gun1=doEqu1Gun1", "doEqu1Gun2=doEqu1Gun2", "doEqu1Gun3=doEqu1Gun3" }, Names(glue.GunSignals));
                    Assert.Equal(3, ((GuiConfig_Equipment)system.GuiConfigs[0]).NoOfGuns);
                    Assert.Equal(new[] { "doEqu1Active=doGlueActive" }, Names(new[] { glue.ActiveSignal }));
                    // The error signal is configured as doGlueErr; the overspeed signal has no
                    // name configured.
                    Assert.Equal(new[] { "doEqu1Err=doGlueErr", "doEqu1OvrSpd=" }, Names(glue.StatusSignals));

                    Assert.Equal(new[] { "aoEqu2F1=" }, Names(sealer.FlowSignals));
                    // The sealer's flow signal has no real signal, yet it still has a MaxValue of
                    // 250.
                    Assert.Equal(250f, ((FlowSignal)sealer.FlowSignals[0]).MaxValue);
                    Assert.Equal(5, sealer.GunSignals.Count);
                    Assert.Equal(5, ((GuiConfig_Equipment)system.GuiConfigs[1]).NoOfGuns);
                    // Default gun names count up from 1, so the fifth gun of equipment 2 is
                    // doEqu2Gun5.
                    Assert.Equal("doEqu2Gun5", ((GunSignal)sealer.GunSignals[4]).DefaultName);
                }
            }
        }

        [Fact]
        public void SignalsFollowAndDriveTheController()
        {
            using (new SampleController())
            using (DispenseSystem system = SampleController.OpenSystem())
            using (Controller controller = new Controller())
            {
                IOSystem io = controller.IOSystem;
                Equipment glue = (Equipment)system.Equipments[0];
                FlowSignal flow = (FlowSignal)glue.FlowSignals[0];
                GunSignal gun = (GunSignal)glue.GunSignals[1];
                StatusSignal error = (StatusSignal)glue.StatusSignals[0];
                ActiveSignal active = glue.ActiveSignal;

                ((AnalogSignal)io.GetSignal("aoGlueFlow")).Value = 55f;
                ((DigitalSignal)io.GetSignal("doEqu1Gun2")).Set();
                // UpdateAllSignalValues pulls the current controller values into the equipment's
                // signals: 55 for the flow, and 1 for the second gun after Set. The active signal
                // is refreshed on its own by UpdateActiveSignalValue.
                glue.UpdateAllSignalValues();
                Assert.Equal(new[] { 55f, 1f }, new[] { flow.Value, gun.Value });
                ((DigitalSignal)io.GetSignal("doGlueActive")).Set();
                glue.UpdateActiveSignalValue();
                Assert.Equal(1f, active.Value);

                List<string> raised = new List<string>();
                flow.FlowSignalChanged += (s, e) => raised.Add("flow " + flow.Value);
                gun.GunSignalChanged += (s, e) => raised.Add("gun " + gun.Value);
                error.StatusSignalChanged += (s, e) => raised.Add("error " + error.Value);
                active.ActiveSignalChanged += (s, e) => raised.Add("active " + active.Value);
                // The handlers are attached before subscribing. The four controller changes made
                // while subscribed must each be reported once with the new value. The two changes
                // made after unsubscribing must not be reported, so the list ends with exactly
                // four entries.
                glue.SubscribeEquipmentSignalsExceptActive();
                glue.SubscribeActiveSig();
                ((AnalogSignal)io.GetSignal("aoGlueFlow")).Value = 60f;
                ((DigitalSignal)io.GetSignal("doEqu1Gun2")).Reset();
                ((DigitalSignal)io.GetSignal("doGlueErr")).Set();
                ((DigitalSignal)io.GetSignal("doGlueActive")).Reset();
                glue.UnSubscribeEquipmentSignalsExceptActive();
                glue.UnSubscribeActiveSig();
                ((AnalogSignal)io.GetSignal("aoGlueFlow")).Value = 65f;
                ((DigitalSignal)io.GetSignal("doGlueActive")).Set();
                Assert.Equal(new[] { "flow 60", "gun 0", "error 1", "active 0" }, raised);

                // WriteToController pushes values out. Reading them through the other handle
                // confirms that 33, 1 and 0 reached the real signals.
                flow.WriteToController(33f);
                gun.WriteToController(1f);
                error.WriteToController(0f);
                Assert.Equal(new[] { 33f, 1f, 0f }, new[] { "aoGlueFlow", "doEqu1Gun2", "doGlueErr" }.Select(n => io.GetSignal(n).Value));
            }
        }

        [Fact]
        public void AConfiguredSignalMissingFromTheIOSystemIsWarnedAboutAndFailsOnUse()
        {
            using (SampleController sample = new SampleController())
            {
                // The error signal is pointed at a name EIO does not declare. Opening still
                // succeeds and only warns; the failure comes when the equipment subscribes.
                sample.Edit("SYSPAR/PROC.cfg", "-do_error \"doGlueErr\"", "-do_error \"doGlueFault\"");
                // The warning goes to standard error, so it is redirected here to be captured and
                // put back in finally, even when an assert fails.
                TextWriter stderr = Console.Error;
                StringWriter warnings = new StringWriter();
                Console.SetError(warnings);
                try
                {
                    using (DispenseSystem system = SampleController.OpenSystem())
                    {
                        Assert.Contains("Signal doGlueFault does not exist in the I/O system", warnings.ToString());
                        Equipment glue = (Equipment)system.Equipments[0];
                        // Assert.Throws needs the exact type Exception, not a subclass, and the
                        // message must name the missing physical signal.
                        Exception e = Assert.Throws<Exception>(() => glue.SubscribeEquipmentSignalsExceptActive());
                        Assert.Contains("Physical name: doGlueFault", e.Message);
                    }
                }
                finally
                {
                    Console.SetError(stderr);
                }
            }
        }

        [Fact]
        public void ASingleBitGroupSignalGivesOneGun()
        {
            using (SampleController sample = new SampleController())
            {
                // Narrowing the group's device map from 32-34 (three bits) to 32 (one bit) leaves
                // the glue equipment a single gun, doEqu1Gun1.
                sample.Edit("SYSPAR/EIO.cfg", "-DeviceMap \"32-34\"", "-DeviceMap \"32\"");
                using (DispenseSystem system = SampleController.OpenSystem())
                {
                    Assert.Equal(new[] { "doEqu1Gun1=doEqu1Gun1" }, Names(((Equipment)system.Equipments[0]).GunSignals));
                }
            }
        }

        [Fact]
        public void SignalNamesConfigListsTheNamesConfiguredForAnEquipment()
        {
            using (SampleController sample = new SampleController())
            {
                // The edited entry gets a blank do_error, a do_overspeed of one space and an extra
                // attribute that is not a signal. The sealer still shows no changes, and glue
                // lists only its four named signals, in order.
                sample.Edit("SYSPAR/PROC.cfg", "-do_error \"\"", "-do_error \"\" -do_overspeed \" \" -equipment_note \"spare\"");
                SigNamesConfig glue = new SigNamesConfig(1);
                Assert.True(glue.ChangesExist);
                Assert.Equal(new[] { "aoGlueFlow", "goGlueGuns", "doGlueActive", "doGlueErr" },
                    glue.ChangedSignals.Cast<ChangedSignal>().Select(c => c.physicalSignal));
                SigNamesConfig sealer = new SigNamesConfig(2);
                Assert.False(sealer.ChangesExist);
                Assert.Empty(sealer.ChangedSignals);

                // Each entry pairs an attribute name with the type it must give: the di, do, ai,
                // ao, gi and go names each give one of the six signal types, while "name" and a
                // one-letter "d" give Undefined.
                Dictionary<string, SignalType> types = new Dictionary<string, SignalType>
                {
                    { "di_start", SignalType.DigitalInput }, { "do_error", SignalType.DigitalOutput },
                    { "ai_level", SignalType.AnalogInput }, { "ao_flow1", SignalType.AnalogOutput },
                    { "gi_program", SignalType.GroupInput }, { "go_onoff", SignalType.GroupOutput },
                    { "name", SignalType.Undefined }, { "d", SignalType.Undefined }
                };
                foreach (KeyValuePair<string, SignalType> type in types)
                {
                    Assert.Equal(type.Value, glue.GetTypeOfSignalByName(type.Key));
                }
            }
        }
    }
}
