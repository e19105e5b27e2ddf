using System;
using System.Text;
using libUsbContorl;


namespace libUsbContorl.Example
{
    /// <summary>
    /// 例子：列出USB打印机，连接一台，把标准输入的每一行发给它，并以十六进制打印它的回答
    /// </summary>
    internal class Program
    {
        /// <param name="args">要连接的打印机的索引值，默认为0</param>
        private static int Main(string[] args)
        {
            UsbOperation usb = new UsbOperation();
            if (!usb.FindUSBPrinter())
            {
                Console.WriteLine("no USB printer found");
                return 1;
            }
            for (int i = 0; i < usb.USBPortCount; i++)
            {
                Console.WriteLine("{0}: {1}", i, usb.mCurrentDevicePath[i]);
            }

            usb.ReadParam += data => Console.WriteLine("received: " + BitConverter.ToString(data).Replace('-', ' '));
            int index = (args.Length > 0) ? int.Parse(args[0]) : 0;
            if (!usb.LinkUSB(index))
            {
                Console.WriteLine("could not link printer {0}", index);
                return 1;
            }
            Console.WriteLine("linked printer {0}", index);

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                byte[] data = Encoding.UTF8.GetBytes(line + "\n");
                if (!usb.SendData2USB(data, data.Length))
                {
                    Console.WriteLine("send failed");
                }
            }
            usb.CloseUSBPort();
            return 0;
        }
    }
}
