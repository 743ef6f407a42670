// Sends one command to the rig, parses the reading it answers and saves it:
// dotnet run --project example -- PORT ADDRESS FUNC DATA FOLDER
using System;
using utilitytools;

namespace example
{
    public class Program
    {
        public static void Main(string[] args)
        {
            SerialPortCom com = new SerialPortCom();
            string command = com.buildCommand(args[1], args[2], args[3]);
            Console.WriteLine("Command: " + command);
            string reply = com.writeRead(command, args[0]);
            Console.WriteLine("Reply: " + reply);
            double[] reading = com.Read(reply);
            Console.WriteLine("T V I D S: " + string.Join(" ", reading));
            double[,] data = new double[1, 5];
            for (int i = 0; i < 5; i++)
            {
                data[0, i] = reading[i];
            }
            com.saveToExcel(args[4], "Example", args[1], new string[] { "T", "V", "I", "D", "S" }, new string[] { "Reading" }, data);
            Console.WriteLine("Saved under " + args[4]);
        }
    }
}
