/*
 * Copies the SampleController folder next to the program into a new temporary folder, opens a
 * robot controller on that copy and has the library build a paint controller over it. It prints
 * the active unit's programs, the active materials, the conveyors, the motors state and what
 * appending a job returns. It then prints the last command that the controller's web service
 * received. The copy is deleted only after the using block has disposed the controller, which
 * stops its web service.
 */
using System;
using System.IO;
using System.Linq;
using DRAVEVIO.Robotics.Paint.Controller.IRC5.Paint;
using IRC5 = DRAVEVIO.Robotics.Paint.Controller.IRC5;

namespace PaintExample
{
    /// <summary>
    /// Does what a caller of the library does: hands it a robot controller (here the stand-in from
    /// stubs/ on a copy of the sample controller folder) and reads what the paint controller shows.
    /// </summary>
    internal static class Example
    {
        private static int Main()
        {
            // The GUID in "N" form, 32 hex digits without dashes, gives each run its own folder.
            string folder = Path.Combine(Path.GetTempPath(), "paint-example-" + Guid.NewGuid().ToString("N"));
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleController"), folder);
            // The user and password become the controller's current user, against which its web
            // service checks each request's credentials.
            using (IRC5.Controller robot = new IRC5.Controller(folder, "operator", "secret"))
            {
                Controller paint = new Controllers().GetController(robot);
                paint.ExecutionStateChanged += (sender, state) => Console.WriteLine("Execution state: " + state);
                MechanicalUnit unit = paint.ActiveMechanicalUnit;
                Console.WriteLine("Active unit: " + unit.Name);
                foreach (var program in unit.Programs)
                {
                    Console.WriteLine("  program " + program.Index + ": " + program.Name);
                }
                foreach (Material material in paint.ActiveMaterialChange.Materials)
                {
                    Console.WriteLine("Material " + material.Index + ": " + material.Name);
                }
                foreach (Conveyor conveyor in paint.Conveyors)
                {
                    Console.WriteLine("Conveyor: " + conveyor.Name);
                }
                Console.WriteLine("MotorsOn: " + paint.MotorsOn());
                Console.WriteLine("JobQueue.Append(1, 2): " + paint.JobQueue.Append(1, 2));
                // Last throws InvalidOperationException if the web service received no command.
                IRC5.ReceivedAction sent = robot.WebService.Commands.Last();
                Console.WriteLine("Command received: " + sent.Name + " (" + string.Join(", ", sent.Arguments) + ")");
            }
            Directory.Delete(folder, true);
            return 0;
        }

        private static void Copy(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string sub in Directory.GetDirectories(from))
            {
                Copy(sub, Path.Combine(to, Path.GetFileName(sub)));
            }
        }
    }
}
