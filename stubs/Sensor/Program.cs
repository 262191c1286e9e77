// Sensor stand-in: plays one air-quality sensor, described by a text file, for the program to
// talk to. It is not a sensor: it answers from its description and from what was written to it.
using System;
using System.Threading;

namespace SensorStandIn
{
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.Error.WriteLine("usage: Sensor <description file> <device path>");
                return 2;
            }
            using (Sensor sensor = Sensor.Start(Description.Load(args[0]), args[1], Console.Out))
            {
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
