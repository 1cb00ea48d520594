using System;
using QUAROVIK;

// Opens board 0, writes a DO pattern and reads it back on DI, writes 2.5 V on AO 0 and reads AI 0.
class Program
{
    static void Main()
    {
        var dout = new QUAROVIKDOTask(0);
        dout.AddChannel(null);
        dout.WriteSinglePoint(new[] { true, false, true, true });

        var din = new QUAROVIKDITask(0);
        din.AddChannel(null);
        var lines = new bool[8];
        din.ReadSinglePoint(ref lines);
        Console.WriteLine("DI lines 0-7: " + string.Join(" ", Array.ConvertAll(lines, l => l ? "1" : "0")));

        var ao = new QUAROVIKAOTask(0) { Mode = AOMode.Single };
        ao.AddChannel(0, -10, 10);
        ao.WriteSinglePoint(2.5);

        var ai = new QUAROVIKAITask(0) { Mode = AIMode.Single };
        ai.AddChannel(0, -10, 10);
        double volts = 0;
        ai.ReadSinglePoint(ref volts);
        Console.WriteLine("AI 0: {0:F4} V", volts);

        ao.Stop();
    }
}
