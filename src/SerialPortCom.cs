/*
 * Frames hex-text commands for a serial device, sends them, reads replies, parses a lettered
 * reading string into numbers and writes results to a spreadsheet. buildCommand wraps address,
 * length, data and function code between 03 bytes with an XOR checksum from checkSum, and
 * writeCommand or writeRead turns that space-separated hex text into bytes. Each port method
 * creates its own SerialPort by name and closes it before returning, so no port state carries
 * between calls. readCommand and writeRead take the third reply byte as a payload length and
 * decode that many bytes from the fifth onward.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Excel = Microsoft.Office.Interop.Excel;

namespace utilitytools
{
    public class SerialPortCom
    {
        /// <summary>
        /// The length field counts the space-separated data tokens, so address "01", func "10",
        /// data "0A 0B" gives "03 01 02 0A 0B 10 12 03". The checksum covers address through
        /// function code but not the outer 03 bytes, and every token must be a hex byte because
        /// checkSum parses each one.
        /// </summary>
        public string buildCommand(string address, string func, string data)
        {
            string lenAndCommand = address + " " + data.Trim().Split(' ').Length.ToString("X2") + " " + data + " " + func;
            return "03 " + address + " " + data.Trim().Split(' ').Length.ToString("X2") + " " + data + " " + func + " " + checkSum(lenAndCommand.Trim()) + " 03";
        }

        /// <summary>
        /// XORs every byte and formats the result as two lowercase hex digits. For "01 02 0A 0B
        /// 10": 01^02=03, ^0A=09, ^0B=02, ^10=12, giving "12".
        /// </summary>
        public string checkSum(string inputString)
        {
            Byte sum = 0;
            var finalBytes = inputString.Split(' ').Select(s => System.Convert.ToByte(s, 16)).ToArray();
            for (int i = 0; i < finalBytes.Length; i++)
                sum ^= finalBytes[i];
            return String.Format("{0:x2}", sum);
        }

        /// <summary>
        /// Reads only what is already in the receive buffer at the moment the port opens, without
        /// waiting for more data.
        /// </summary>
        public string readCommand(string portName)
        {

            SerialPort sp = new SerialPort(portName);
            if (!sp.IsOpen)
            {
                sp.Open();
            }
            int numOfByteInBuffer = sp.BytesToRead;
            Byte[] bytesBuffer = new Byte[numOfByteInBuffer + 1];

            sp.Read(bytesBuffer, 0, numOfByteInBuffer);
            sp.Close();

            // Byte 2 sits where buildCommand places the length field (03, address, length), and it
            // sizes the payload copied from index 4.
            Byte[] finalBytes = new Byte[bytesBuffer[2]];

            //4 is the begining of the responsed data(Trim off the check sum)
            for (int i = 4; i < 4 + bytesBuffer[2]; i++)
            {
                finalBytes[i - 4] = bytesBuffer[i];
            }

            // Decodes the payload bytes as text with the platform default encoding.
            return System.Text.Encoding.Default.GetString(finalBytes);
        }

        /// <summary>
        /// The finally block closes the port whether the write succeeds or throws.
        /// </summary>
        public void writeCommand(string command, string portName)
        {

            SerialPort sp = new SerialPort(portName);
            try
            {
                if (!sp.IsOpen)
                {
                    sp.Open();
                }

                var b = command.Split(' ').Select(s => System.Convert.ToByte(s, 16)).ToArray();
                sp.Write(b, 0, b.Length);

            }
            catch (Exception err)
            {
                throw err;
            }
            finally
            {
                sp.Close();
            }
        }

        /// <summary>
        /// Unlike writeCommand, the port stays open after writing so the reply can arrive. The
        /// catch closes it only when opening or writing fails.
        /// </summary>
        public string writeRead(string command, string portName)
        {
            SerialPort sp = new SerialPort(portName);
            try
            {
                if (!sp.IsOpen)
                {
                    sp.Open();
                }

                var b = command.Split(' ').Select(s => System.Convert.ToByte(s, 16)).ToArray();
                sp.Write(b, 0, b.Length);

            }
            catch (Exception err)
            {
                sp.Close();
                throw err;
            }

            // The 3000 ms pause gives the device time to answer. Only the bytes buffered by then
            // are read, and later ones are left behind.
            Thread.Sleep(3000);

            int numOfByteInBuffer = sp.BytesToRead;
            Byte[] bytesBuffer = new Byte[numOfByteInBuffer + 1];
            sp.Read(bytesBuffer, 0, numOfByteInBuffer);
            sp.Close();

            // Same reply layout as readCommand: byte 2 holds the payload length, and the payload
            // starts at index 4.
            Byte[] finalBytes = new Byte[bytesBuffer[2]];

            //4 is the begining of the responsed data(Trim off the check sum)
            for (int i = 4; i < 4 + bytesBuffer[2]; i++)
            {
                finalBytes[i - 4] = bytesBuffer[i];
            }

            return System.Text.Encoding.Default.GetString(finalBytes);
        }

        /// <summary>
        /// A newly created SerialPort is not open, so the IsOpen branch never runs here. The count
        /// reflects bytes buffered right after opening.
        /// </summary>
        public int byteAtPort(string PortName)
        {

            SerialPort sp = new SerialPort(PortName);


            if (sp.IsOpen)
            {
                sp.Close();
            }

            sp.Open();

            int numOfByteInBuffer = sp.BytesToRead;
            sp.Close();

            return numOfByteInBuffer;

        }

        /// <summary>
        /// Example: "0A ff" becomes {0x0A, 0xFF}, since Convert.ToByte accepts either letter case.
        /// </summary>
        public Byte[] convertToByteArray(string command)
        {
            return command.Split(' ').Select(s => System.Convert.ToByte(s, 16)).ToArray();

        }



        /// <summary>
        /// Scans for the markers T, V, I, D and S. Each value starts two characters after its
        /// marker and ends two characters before the next marker. If T is at 0 and V at 8, the
        /// first value spans indexes 2 to 6, length 5. The first marker must be T because each of
        /// the others closes slot j-1, and the arrays allow five values.
        /// </summary>
        public double[] Read(string str)
        {
            double[] reading = new double[5];
            int[] numIndex = new int[5];
            int[] indexEnd = new int[5];
            int j = 0;

            for (int i = 0; i < str.Length; i++)
            {
                if (str.Substring(i, 1).Equals("T"))
                {

                    numIndex[j] = i + 2;
                    j++;
                }
                else if (str.Substring(i, 1).Equals("V"))
                {
                    numIndex[j] = i + 2;
                    indexEnd[j - 1] = i - 2;
                    j ++;

                }
                else if (str.Substring(i, 1).Equals("I"))
                {

                    numIndex[j] = i + 2;
                    indexEnd[j - 1] = i - 2;
                    j++;
                }
                else if (str.Substring(i, 1).Equals("D"))
                {

                    numIndex[j] = i + 2;
                    indexEnd[j - 1] = i - 2;
                    j++;
                }
                else if (str.Substring(i, 1).Equals("S"))
                {
                    numIndex[j] = i + 2;
                    indexEnd[j - 1] = i - 2;
                    j++;
                }
                else if (i==str.Length-1)
                {
                    // Runs only when the last character is not a marker. It ends the last value at
                    // the final character, inclusive.
                    indexEnd[j - 1] = i;
                    j++;
                }
               

                
            }

            reading[0] = Math.Abs(double.Parse(str.Substring(numIndex[0], indexEnd[0] - numIndex[0]+1)));
            reading[1] = Math.Abs(double.Parse(str.Substring(numIndex[1], indexEnd[1] - numIndex[1]+1)));
            reading[2] = Math.Abs(double.Parse(str.Substring(numIndex[2], indexEnd[2] - numIndex[2]+1)));
            // The fourth value keeps its sign, while the other four are stored as absolute values.
            reading[3] =double.Parse(str.Substring(numIndex[3], indexEnd[3] - numIndex[3]+1));
            reading[4] = Math.Abs(double.Parse(str.Substring(numIndex[4], indexEnd[4] - numIndex[4]+1)));
           
            return reading;
        }

        /// <summary>
        /// Builds a workbook in a new folder named with the current time, with "/" and ":" replaced
        /// so the timestamp can be used in a folder name.
        /// </summary>
        public void saveToExcel(string path, string servoType, string partNumber, string[] columnHeader, string[] rowHeader, Double[,] dataInput)
        {
            String timeNow = DateTime.Now.ToString().Replace("/", "_").Replace(":", "-");
            
            Directory.CreateDirectory(path+"/ServoMotor" + timeNow);

            Excel.Application xlApp = new Excel.Application();
            Excel.Workbook xlWorkBook = null;
            Excel.Worksheet xlWorkSheet = null;

            xlWorkBook =  xlApp.Workbooks.Add(System.Reflection.Missing.Value);
            xlWorkSheet = (Excel.Worksheet)xlWorkBook.Sheets[1];

            xlWorkSheet.Name = "ServoMotor " + servoType + " " + partNumber;

            // The workbook is first saved here with only the sheet name set, and Save near the end
            // writes the filled cells to the same file.
            xlWorkBook.SaveAs(path+"/ServoMotor" + timeNow + "/ServoMotor " + servoType + " " + partNumber, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, Excel.XlSaveAsAccessMode.xlNoChange, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value, System.Reflection.Missing.Value);

            // As these loops use it, the first index selects the column and the second the row, so
            // column headers run across row 1 and row headers down column 1.
            xlWorkSheet.Cells[1][1].Value = "Test Type";
            xlWorkSheet.Columns[1].ColumnWidth = 50;
            for (int i = 1; i <= columnHeader.Length; i++)
            {
                xlWorkSheet.Cells[i+1][1].Value = columnHeader[i-1];
                xlWorkSheet.Columns[i+1].ColumnWidth = 25;
            }
            for (int i = 1; i <= rowHeader.Length; i++)
            {
                xlWorkSheet.Cells[1][i + 1].Value = rowHeader[i-1];
            }
            // Each of the first five columns of dataInput goes to sheet columns 2 to 6, row i+1,
            // aligned with rowHeader. Values are written as strings.
            for (int i = 1; i <= dataInput.GetLength(0); i++)
            {
                xlWorkSheet.Cells[2][i + 1].Value = dataInput[i - 1, 0].ToString();
            }
            for (int i = 1; i <= dataInput.GetLength(0); i++)
            {
                xlWorkSheet.Cells[3][i + 1].Value = dataInput[i - 1, 1].ToString();
            }
            for (int i = 1; i <= dataInput.GetLength(0); i++)
            {
                xlWorkSheet.Cells[4][i + 1].Value = dataInput[i - 1, 2].ToString();
            }
            for (int i = 1; i <= dataInput.GetLength(0); i++)
            {
                xlWorkSheet.Cells[5][i + 1].Value = dataInput[i - 1, 3].ToString();
            }
            for (int i = 1; i <= dataInput.GetLength(0); i++)
            {
                xlWorkSheet.Cells[6][i + 1].Value = dataInput[i - 1, 4].ToString();
            }

            // Save, Close and Quit run before the COM references are released, and the references
            // are released in reverse order of creation.
            xlWorkBook.Save();
            xlWorkBook.Close();
            xlApp.Quit();

            // Releasing the interop objects lets the spreadsheet application exit. The stand-in
            // used off Windows holds no COM objects.
            if (Marshal.IsComObject(xlApp))
            {
                Marshal.ReleaseComObject(xlWorkSheet);
                Marshal.ReleaseComObject(xlWorkBook);
                Marshal.ReleaseComObject(xlApp);
            }

        }
    }
}
