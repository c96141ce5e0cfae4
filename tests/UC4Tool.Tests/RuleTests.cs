using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace UC4Tool.Tests
{
    public class RuleTests
    {
        static object Call(object owner, string method, params object[] args)
        {
            return owner.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(owner, args);
        }

        [Fact]
        public void TxFrameDoublesSyncBytesInLengthDataAndChecksum()
        {
            BeltazaHidCommunication hid = new BeltazaHidCommunication();
            byte[] data = new byte[0xAA];
            data[0] = 0xAA;
            data[1] = 0x44; // makes the checksum 0xAA
            int length = (int)Call(hid, "ConstructTxDataFrame", data, (byte)0xAA);
            byte[] expected = new byte[] { 0xAA, 0x12, 0xAA, 0xAA, 0xAA, 0xAA, 0x44 }.Concat(new byte[168]).Concat(new byte[] { 0xAA, 0xAA }).ToArray();
            Assert.Equal(expected, Ui.Field<byte[]>(hid, "TxBuffer").Take(length).ToArray());
        }

        [Theory]
        [InlineData(new byte[] { 0xAA, 0x21, 0x03, 0xAA, 0xAA, 0x05, 0x06, 0xD9 }, true)]
        [InlineData(new byte[] { 0xAA, 0x21, 0x03, 0xAA, 0xAA, 0x05, 0x06, 0xD8 }, false)]
        [InlineData(new byte[] { 0xAA, 0x12, 0x03, 0xAA, 0xAA, 0x05, 0x06, 0xCA }, false)]
        public void RxFrameIsTakenOnlyFromTheChargerWithItsChecksum(byte[] frame, bool taken)
        {
            BeltazaHidCommunication hid = new BeltazaHidCommunication();
            foreach (byte b in frame)
                Call(hid, "RxDataProcess", b);
            Assert.Equal(taken, Ui.Field<bool>(hid, "SmLnkPkgMsg"));
            if (taken)
                Assert.Equal(new byte[] { 0xAA, 0x05, 0x06 }, hid.RxBuffer.Take(3).ToArray());
        }

        [Theory]
        [InlineData("--vid 0x1234", false)]
        [InlineData("--pid 0x0002", false)]
        [InlineData("", true)]
        public void ConnectTakesOnlyTheChargersVidAndPid(string args, bool taken)
        {
            using (new Charger(args))
            {
                BeltazaHidCommunication hid = new BeltazaHidCommunication();
                Assert.Equal(taken, hid.connect());
                hid.CloseCurHidDev();
            }
        }

        [Fact]
        public void ShippedFirmwareImagesAreReadAndACorruptedOneRefused()
        {
            BeltazaHidCommunication hid = new BeltazaHidCommunication();
            Assert.True(hid.ReadFirmwareInfo(FilesResources.Firmware));
            Assert.Equal(new byte[] { (byte)'U', (byte)'C', (byte)'4', 0, 1, 2 }, new[] { hid.AppInfoTable.DeviceID0, hid.AppInfoTable.DeviceID1, hid.AppInfoTable.DeviceID2, hid.AppInfoTable.DeviceID3, hid.AppInfoTable.HwMajorVersion, hid.AppInfoTable.SwMinorVersion });
            Assert.True(hid.ReadFirmwareInfo(FilesResources.FirmwareATE));
            Assert.Equal(new byte[] { (byte)'A', (byte)'T', (byte)'E', 1 }, new[] { hid.AppInfoTable.DeviceID0, hid.AppInfoTable.DeviceID1, hid.AppInfoTable.DeviceID2, hid.AppInfoTable.SwBuildNumber });
            byte[] corrupted = FilesResources.Firmware;
            corrupted[corrupted.Length / 2] ^= 0x01;
            Assert.False(hid.ReadFirmwareInfo(corrupted));
        }

        [Theory]
        [InlineData("--uncalibrated")]
        [InlineData("--hw-version 2.0.0.0")]
        [InlineData("--pn XYZ")]
        [InlineData("--pn ATEUC4 --hw-version 2.0.0.0")]
        public void UpdateTaskFailsWithoutTouchingAChargerItMustNotUpdate(string args)
        {
            using (new Charger(args))
            {
                BeltazaHidCommunication hid = new BeltazaHidCommunication();
                Assert.True(hid.connect());
                hid.StartUpdateTask();
                Assert.True(Ui.WaitFor(() => hid.taskState == BeltazaHidCommunication.TaskState.tsErr, 10000));
                hid = new BeltazaHidCommunication();
                Assert.True(Ui.WaitFor(() => hid.connect(), 5000));
                Assert.False(Ui.Field<bool>(hid, "isInBoot"));
                hid.CloseCurHidDev();
            }
        }

        [Fact]
        public void AteChargerIsUpdatedWithFirmwareAte()
        {
            using (new Charger("--pn ATEUC4 --app-version 1.0.0.0"))
            {
                BeltazaHidCommunication hid = new BeltazaHidCommunication();
                Assert.True(hid.connect());
                // The constructor without a title; the task fills its bar from the worker thread.
                ProgressbarForm progress = new ProgressbarForm();
                progress.BeltazaHidCommunicationInstance = hid;
                Ui.Run(progress);
                Assert.True(Ui.WaitFor(() => hid.taskState == BeltazaHidCommunication.TaskState.tsStart, 5000));
                Assert.True(Ui.WaitFor(() => hid.taskState == BeltazaHidCommunication.TaskState.tsStop, 60000));
                Ui.Close(progress);

                FormUC4Tool form = Ui.OpenMainWindow();
                Label info = Ui.Field<Label>(form, "labelDeviceInfo");
                Assert.True(Ui.WaitFor(() => Ui.OnUi(form, () => info.Text) == "ATEUC4,HW:1.0.0.0,BL:1.0.0.0,OS:1.2.0.1", 10000));
                Ui.Close(form);
            }
        }
    }
}
