using System.Diagnostics;
using Xunit;

namespace P26s2.Tests
{
    public class DeviceTests
    {
        // A port that gives no answer line, or answers as another device does, is not taken for the transmitter.
        [Theory]
        [InlineData("")]
        [InlineData("KAL200 V1.00\\n")]
        public void APortThatIsNoTransmitterIsSkipped(string answer)
        {
            Process peer = KalTests.Answering(answer);
            try
            {
                // Asked twice, so that a failed probe does not make the second attempt succeed.
                Assert.False(Device.UsbDeviceConnected());
                Assert.False(Device.UsbDeviceConnected());
            }
            finally
            {
                // The peer is stopped and the device released even when an assertion fails, so the
                // next test finds the port free.
                Repo.Stop(peer, "/dev/ttyUSB0");
                Device.DeInit();
            }
        }

        // A port that answers every request as the transmitter answers WHO is found, but no answer to another request is taken.
        [Fact]
        public void AnAnswerToAnotherRequestIsNotTaken()
        {
            Process peer = KalTests.Answering("WHO OK P2x.2 P26 00000001\\n");
            try
            {
                Assert.True(Device.UsbDeviceConnected());
                // The version starts at 7, so an unchanged value shows that a failed read wrote
                // nothing.
                int version = 7;
                Assert.False(Device.GetSwVersion(ref version));
                Assert.Equal(7, version);
                Assert.False(Device.ReadStatus());
                Assert.False(Device.ReadParameterList(Device.PAR_USER));
            }
            finally
            {
                Repo.Stop(peer, "/dev/ttyUSB0");
                Device.DeInit();
            }
        }

        // One parameter by name: an unknown name, a value that does not convert, or one the device refuses
        // (in its bootloader) gives false and changes nothing on either side.
        [Theory]
        [InlineData("", "noSuchParameter", "1")]
        [InlineData("", "filterMs", "abc")]
        [InlineData("bootloader=1", "filterMs", "2000")]
        public void AParameterThatIsNotTakenReturnsFalse(string values, string name, string text)
        {
            using (var t = new Transmitter(values))
            {
                Assert.True(Device.UsbDeviceConnected());
                string state = t.State;
                // The tool's parameter set and the transmitter's stored state are both taken
                // before the write and compared after it.
                ParameterSet before = Device.parameter;
                Assert.False(Device.WriteParameter(name, text));
                Assert.Equal(before, Device.parameter);
                Assert.Equal(state, t.State);
            }
        }
    }
}
