/*
 * discovers devices with a QC, printing each one's model, serial, name and running time as
 * DeviceAdded reports it, then after five seconds reads and prints the configuration of every
 * listed address and unloads the QC
 */
using System;
using System.Net;
using System.Threading;
using SYVEZA;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            QC qc = new QC();
            qc.DeviceAdded += (IPAddress ip) =>
            {
                Console.WriteLine("Found " + ip + ": " + qc.InfoFullModel(ip) + ", serial " + qc.InfoSerial(ip)
                    + ", name " + qc.InfoName(ip) + ", running " + qc.InfoRunning(ip));
            };

            // gives discovery time to fill the list before List is read
            Thread.Sleep(5000);

            foreach (IPAddress ip in qc.List())
            {
                String config;
                if (qc.ConfigRead(ip, out config))
                {
                    Console.WriteLine(ip + " configuration: " + config);
                }
                else
                {
                    Console.WriteLine(ip + " configuration read failed");
                }
            }

            qc.QC_Unload();
        }
    }
}
