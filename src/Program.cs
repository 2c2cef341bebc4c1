/*
 * Lists the serial ports on the machine, asks the user to pick one by its index and to enter a
 * baud rate, then opens that port and prints every received byte as a decimal value. The chosen
 * port name and baud are kept in static fields that the prompts fill in, and the opened port is
 * kept in a static field that the receive handler reads from. The handler is attached only after
 * the port is opened. The busy loop at the end of Main keeps the process alive so that
 * data-received events keep arriving.
 */
using System;
using System.Linq;
using System.IO.Ports;

namespace SerialPortConsole
{
    class Program
    {
        private static string port = string.Empty;
        private static int baud = 0;
        /// <summary>
        /// Assigned once in Main before the handler is attached, so the handler can rely on it
        /// being set.
        /// </summary>
        private static SerialPort sp;

        static void Main(string[] args)
        {
            bool isValidPort = false;
            bool isValidBaud = false;

            string[] ports = ListSerialPorts();
            // With no ports found, the program exits before prompting for anything.
            if (ports.Count() == 0)
                return;

            while (!isValidPort)
            {
                int portId = GetPort();

                // GetPort returns -1 for non-numeric input, so the lower bound also rejects text;
                // with three ports, only 0 to 2 pass.
                if ((portId >= 0) && ( ports.Count() > portId ))
                {
                    port = ports[portId];
                    Console.WriteLine("\nYou selected {0}\n", port);
                    isValidPort = true;
                }
                else
                {
                    Console.WriteLine("\nPort Id can not be greater than {0}\nTry again!\n\n ", ports.Count() - 1);
                }
            }

            while (!isValidBaud)
            {
                // GetBaud writes the baud field directly, and a failed parse leaves it at 0 until
                // a valid entry follows.
                isValidBaud = GetBaud();
            }

            Console.WriteLine("\n---------------------------------------\n");

            sp = new SerialPort(port, baud);
            sp.Open();
            sp.DataReceived += new SerialDataReceivedEventHandler(SerialPortDataReceived);

            while (true);
        }

        private static void SerialPortDataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                // Sizing the buffer from BytesToRead takes in whatever has arrived when the event
                // fires.
                var buffer = new byte[sp.BytesToRead];
                sp.Read(buffer, 0, buffer.Length);

                foreach (var b in buffer)
                {
                    // A byte prints as at most three digits (255), so padding to four keeps the
                    // values in aligned columns, each followed by at least one space.
                    Console.Write("{0}", b.ToString().PadRight(4));
                }
            }
            catch (Exception ex)
            {
                // Catching here keeps an error on the event thread from ending the process.
                Console.WriteLine("\n{0}\n", ex.ToString());
            }
        }

        private static string[] ListSerialPorts()
        {
            string[] serialPorts = SerialPort.GetPortNames();
            int i = 0;

            Console.WriteLine("Availalbe Serial Ports {0}\n", serialPorts.Count());
            foreach (string p in serialPorts)
            {
                // The printed index is the number GetPort expects the user to type.
                Console.WriteLine("{0}: {1}", i.ToString().PadRight(2), p);
                i++;
            }
            Console.WriteLine();

            return serialPorts;
        }

        private static int GetPort()
        {
            Console.Write("Enter a port ID and press enter: ");
            string response = Console.ReadLine();
            int portId = 0;

            if (int.TryParse(response, out portId))
                return portId;
            else
                return -1;
        }

        private static bool GetBaud()
        {
            Console.Write("Enter BAUD: ");
            string response = Console.ReadLine();

            // Both limits are inclusive, so 9600 is accepted and 1200 is refused.
            if (int.TryParse(response, out baud) && baud >= 2400 && baud <= 1000000)
                return true;
            else
            {
                Console.WriteLine("\nYou must enter a number from 2400 to 1000000\n");
                return false;
            }
        }
    }
}
