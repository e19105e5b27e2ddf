using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using libUsbContorl;
using Xunit;

namespace libUsbContorl.Tests
{
    /// <summary>
    /// The jobs of UsbOperation, run on the stand-ins in stubs/ (stubs/run): a USB printer is an entry of
    /// $CFGMGR32_ROOT/&lt;USB printer GUID&gt;. One class, so that no two tests share CFGMGR32_ROOT or ReadParam at once.
    /// </summary>
    public class UsbOperationTests : IDisposable
    {
        private readonly string Root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        private readonly string PrinterFolder;

        public UsbOperationTests()
        {
            PrinterFolder = Path.Combine(Root, "28d78fad-5a12-11d1-ae5b-0000f803a8c2");
            Directory.CreateDirectory(PrinterFolder);
            Environment.SetEnvironmentVariable("CFGMGR32_ROOT", Root);
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }

        private string AddPrinter(string name)
        {
            string path = Path.Combine(PrinterFolder, name);
            File.WriteAllBytes(path, new byte[0]);
            return path;
        }

        [Fact]
        public void ErrorPathsThatReachNoDeviceReturnFalse()
        {
            UsbOperation usb = new UsbOperation();
            Assert.False(usb.LinkUSB(""));
            Assert.False(usb.LinkUSB(0));
            Assert.False(usb.SendData2USB(new byte[] { 1 }, 1));
            Assert.False(usb.LinkLPT(""));
        }

        [Fact]
        public void FindUSBPrinterListsThePrintersOfTheFolder()
        {
            UsbOperation usb = new UsbOperation();
            Assert.False(usb.FindUSBPrinter());
            Assert.Equal(0, usb.USBPortCount);

            string a = AddPrinter("USB#VID_0483&PID_5720#0001");
            string b = AddPrinter("USB#VID_1234&PID_0001#0002");
            Assert.True(usb.FindUSBPrinter());
            Assert.Equal(2, usb.USBPortCount);
            Assert.Contains(a, usb.mCurrentDevicePath);
            Assert.Contains(b, usb.mCurrentDevicePath);
        }

        [Fact]
        public void LinkUSBOpensThePrinterByPathIndexOrPidAndVid()
        {
            string a = AddPrinter("USB#VID_0483&PID_5720#0001");
            string b = AddPrinter("USB#VID_1234&PID_0001#0002");
            foreach (Func<UsbOperation, bool> link in new Func<UsbOperation, bool>[]
                {
                    usb => usb.LinkUSB(a),
                    usb => usb.LinkUSB(usb.mCurrentDevicePath.IndexOf(b)),
                    usb => usb.LinkUSB(0x5720, 0x0483),
                })
            {
                UsbOperation usb = new UsbOperation();
                usb.FindUSBPrinter();
                Assert.True(link(usb));
                Assert.True(usb.SendData2USB(new byte[] { 0x41 }, 1));
                usb.CloseUSBPort();
            }
            Assert.Equal(new byte[] { 0x41, 0x41 }, File.ReadAllBytes(a));
            Assert.Equal(new byte[] { 0x41 }, File.ReadAllBytes(b));

            UsbOperation other = new UsbOperation();
            other.FindUSBPrinter();
            Assert.False(other.LinkUSB(0x0001, 0x0483));
            Assert.False(other.LinkUSB(Path.Combine(PrinterFolder, "missing")));
        }

        [Fact]
        public void SendData2USBSendsTheGivenLength()
        {
            string printer = AddPrinter("USB#VID_0483&PID_5720#0001");
            UsbOperation usb = new UsbOperation();
            Assert.True(usb.LinkUSB(printer));
            Assert.True(usb.SendData2USB(new byte[] { 0x1B, 0x40, 0x0A, 0xFF }, 3));
            usb.CloseUSBPort();
            Assert.Equal(new byte[] { 0x1B, 0x40, 0x0A }, File.ReadAllBytes(printer));
        }

        [Fact]
        public void ReadParamDeliversTheAnswerInPacketsOfRevPackageLenght()
        {
            string printer = Path.Combine(PrinterFolder, "USB#VID_0483&PID_5720#0001");
            Process.Start("mkfifo", "\"" + printer + "\"").WaitForExit();
            ConcurrentQueue<byte[]> packets = new ConcurrentQueue<byte[]>();
            UsbOperation usb = new UsbOperation(64, 4);
            UsbOperation.ReadParamEventHandler handler = packets.Enqueue;
            usb.ReadParam += handler;
            UsbOperation.ReadParamEventHandler left = p => packets.Enqueue(new byte[0]);
            usb.ReadParam += left;
            usb.ReadParam -= left;
            ConcurrentQueue<byte[]> strays = new ConcurrentQueue<byte[]>();
            new UsbOperation().ReadParam += strays.Enqueue;
            try
            {
                usb.FindUSBPrinter();
                Assert.True(usb.LinkUSB(0));
                byte[] answer = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();
                using (FileStream fifo = new FileStream(printer, FileMode.Open, FileAccess.Write))
                {
                    fifo.Write(answer, 0, answer.Length);
                }
                for (int wait = 0; wait < 100 && packets.Sum(p => p.Length) < answer.Length; wait++)
                {
                    Thread.Sleep(50);
                }
                Assert.All(packets, p => Assert.InRange(p.Length, 1, 4));
                Assert.Equal(answer, packets.SelectMany(p => p).ToArray());
                Assert.Empty(strays);
            }
            finally
            {
                usb.ReadParam -= handler;
                usb.CloseUSBPort();
            }
        }

        [Fact]
        public void CloseUSBPortEndsTheLink()
        {
            UsbOperation usb = new UsbOperation();
            Assert.True(usb.LinkUSB(AddPrinter("USB#VID_0483&PID_5720#0001")));
            usb.CloseUSBPort();
            Assert.False(usb.USBState);
            Assert.False(usb.SendData2USB(new byte[] { 1 }, 1));
        }

        [Fact]
        public void LptPortLinksSendsAndCloses()
        {
            string port = Path.Combine(Root, "LPT1");
            File.WriteAllBytes(port, new byte[0]);
            UsbOperation usb = new UsbOperation();
            Assert.True(usb.LinkLPT(port));
            Assert.True(usb.SendData2LPT(port, new byte[] { 0x1B, 0x40 }));
            usb.CloseLptPort();
            Assert.False(usb.LptState);
            Assert.Equal(new byte[] { 0x1B, 0x40 }, File.ReadAllBytes(port));
            Assert.False(usb.LinkLPT(Path.Combine(Root, "LPT2")));
        }
    }
}
