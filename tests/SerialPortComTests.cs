using System.IO;
using System.Linq;
using System.Threading;
using stubs;
using utilitytools;
using Xunit;

namespace tests
{
    public class SerialPortComTests
    {
        private const string Reading = "T:25.5 V:-12.0 I:0.52 D:-3.5 S:1500";

        private readonly SerialPortCom com = new SerialPortCom();

        [Fact]
        public void BuildCommandFramesWithHexCountAndChecksum()
        {
            // The count is the number of data bytes in hex, and the checksum is the XOR of address
            // through func: 01^02^0A^0B^05 = 07.
            Assert.Equal("03 01 02 0A 0B 05 07 03", com.buildCommand("01", "05", "0A 0B"));
            // Ten data bytes give count 0A, and the checksum 01^0A^05 is 0e.
            Assert.Equal("03 01 0A 00 00 00 00 00 00 00 00 00 00 05 0e 03", com.buildCommand("01", "05", "00 00 00 00 00 00 00 00 00 00"));
        }

        [Fact]
        public void ConvertToByteArrayReadsHexTokens()
        {
            Assert.Equal(new byte[] { 3, 1, 10 }, com.convertToByteArray("03 01 0A"));
        }

        [Fact]
        public void ReadParsesFiveFieldsAndKeepsOnlyTheSignOfD()
        {
            // The expected values drop the minus of V:-12.0 while D keeps -3.5.
            Assert.Equal(new double[] { 25.5, 12, 0.52, -3.5, 1500 }, com.Read(Reading));
        }

        [Fact]
        public void SaveToExcelWritesHeadersAndRows()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            int running = Microsoft.Office.Interop.Excel.Application.Running;
            com.saveToExcel(folder, "MG996R", "P42", new[] { "T", "V", "I", "D", "S" }, new[] { "Cold", "Hot" }, new double[,] { { 1, 2, 3, 4, 5 }, { 6, 7, 8, 9, 10 } });

            string file = Assert.Single(Directory.GetFiles(folder, "*", SearchOption.AllDirectories));
            Assert.StartsWith("ServoMotor", Path.GetFileName(Path.GetDirectoryName(file)));
            Assert.Equal("ServoMotor MG996R P42", Path.GetFileName(file));
            // The first row puts "Test Type" before the headers, and each later row begins with
            // its label.
            Assert.Equal(new[] { "Test Type\tT\tV\tI\tD\tS", "Cold\t1\t2\t3\t4\t5", "Hot\t6\t7\t8\t9\t10" }, File.ReadAllLines(file));
            // An unchanged Running count means every spreadsheet Application opened was quit.
            Assert.Equal(running, Microsoft.Office.Interop.Excel.Application.Running);
        }

        [Fact]
        public void WriteReadReturnsTheReplyText()
        {
            using (var rig = new SerialDevice(Reading))
            {
                Assert.Equal(Reading, com.writeRead(com.buildCommand("01", "05", "0A 0B"), rig.PortName));
            }
        }

        [Fact]
        public void WriteCommandIsAnsweredAndTheReplyWaitsAtThePort()
        {
            using (var rig = new SerialDevice("OK"))
            {
                com.writeCommand(com.buildCommand("01", "05", "0A 0B"), rig.PortName);
                // Gives the rig's serving thread time to answer before the port is polled.
                Thread.Sleep(1000);
                int handles = OpenHandles(rig.PortName);
                // 03, address, length, func, "OK", checksum, 03
                Assert.Equal(8, com.byteAtPort(rig.PortName));
                // byteAtPort must leave no extra handle open on the port.
                Assert.Equal(handles, OpenHandles(rig.PortName));
                Assert.Equal("OK", com.readCommand(rig.PortName));
            }
        }

        // The file handles this process holds open on the port.
        private static int OpenHandles(string portName)
        {
            // Relies on Linux's /proc, where each descriptor is a link to the file it holds.
            return Directory.GetFiles("/proc/self/fd").Count(fd => new FileInfo(fd).LinkTarget == portName);
        }
    }
}
