using libUsbContorl;
using Xunit;

namespace libUsbContorl.Tests
{
    public class UsbOperationTests
    {
        [Fact]
        public void ErrorPathsThatReachNoDeviceReturnFalse()
        {
            UsbOperation usb = new UsbOperation();
            Assert.False(usb.LinkUSB(""));
            Assert.False(usb.LinkUSB(0));
            Assert.False(usb.SendData2USB(new byte[] { 1 }, 1));
            Assert.False(usb.LinkLPT(""));
        }
    }
}
