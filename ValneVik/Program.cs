/*
 * Checks once at startup that a serial port can be opened, prints the result, then waits for a
 * key. The port is kept in a static field, set up only on first use, opened if closed, held open
 * for one second and then closed.
 */
using System;
using System.IO.Ports;
using System.Threading;
namespace ValneVik
{
    internal class Program
    {
        private static void Main(string[] args)
        {
            // The returned success flag is ignored, so the console message is the only visible
            // result.
            CheckConnection();
            Console.ReadKey();
        }
        private static SerialPort _SerialPort;
        private static bool CheckConnection()
        {
            try
            {
                if (_SerialPort == null)
                {
                    try
                    {
                        _SerialPort = new SerialPort();
                        // Both ends must share this framing: 9600 baud, 7 data bits, even parity
                        // and two stop bits.
                        _SerialPort.BaudRate = 9600;
                        _SerialPort.Parity = Parity.Even;
                        _SerialPort.StopBits = StopBits.Two;
                        _SerialPort.DataBits = 7;
                        _SerialPort.PortName = "COM1";

                        _SerialPort.ReadTimeout = 2000;
                        _SerialPort.WriteTimeout = 2000;
                    }
                    catch (Exception ex1)
                    {
                        Console.WriteLine("{0}: Connection Failed: {1}", "CALDELIX_DLL CheckConnection", ex1.Message);
                        return false;
                    }
                }

                if (_SerialPort.IsOpen == false)
                {
                    // Open throws if the port is missing or already in use, and the outer catch
                    // reports this and returns false.
                    _SerialPort.Open();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("{0}: Connection Failed: {1}", "CALDELIX_DLL CheckConnection", ex.Message);
                return false;
            }

            Console.WriteLine("Connection Successful!", "CALDELIX_DLL CheckConnection");
            Thread.Sleep(1000);
            // The object stays in the field after closing, so a later call would reopen it with
            // the same settings.
            _SerialPort.Close();
            return true;
        }
    }
}
