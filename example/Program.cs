/*
 * Runs one pass of the machine link and the scratch workflow from the command line. It opens the
 * chosen serial port and resets both controllers, then turns an image and a file of load readings
 * into a scratch inside a project. It saves that project with BinaryFormatter and reads it back,
 * then shows the reloaded scratch in the image viewer and the data viewer, each wired to the
 * other.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Windows.Forms;
using COMClass;
using ScratchOperatingSoftware;
using VSA;

namespace Example
{
    /// <summary>
    /// Does the caller's part: talks to the machine, records a scratch into a project, saves and
    /// loads the project, and shows the scratch in the image and data viewers.
    /// Example.exe PORT IMAGE LOADS
    /// </summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Exit code 2 means wrong usage and 1 means an unreadable image, so a script can tell
            // the two failures apart.
            if (args.Length != 3)
            {
                Console.WriteLine("Example.exe PORT IMAGE LOADS");
                return 2;
            }

            QCCOM qc = new QCCOM();
            // DebugConsole writes through this QCCOM, so its lines also land in comlog.log.
            DebugConsole.QC = qc;
            qc.TimeOut = 100;
            // SelectPort is false for a name that is not in GetPortNames, and then nothing is sent
            // to the machine.
            if (qc.SelectPort(args[0]))
            {
                Console.WriteLine("OpenPort: " + qc.OpenPort());
                Console.WriteLine("MachineIsAvailable: " + qc.MachineIsAvailable());
                Console.WriteLine("POR HeadXMotion: " + qc.POR(Controllers.HeadXMotion));
                Console.WriteLine("POR LoadGenerator: " + qc.POR(Controllers.LoadGenerator));
                Console.WriteLine("ZeroEncoder LoadGenerator: " + qc.ZeroEncoder(Controllers.LoadGenerator));
                qc.Halt(Controllers.HeadXMotion);
            }
            else
            {
                Console.WriteLine("No port " + args[0] + "; the ports are: " + string.Join(", ", qc.GetPortNames()));
            }
            qc.Dispose();

            // The project sits beside the image, so "scan.png" gives "scan.project".
            string projectFile = Path.ChangeExtension(args[1], ".project");
            ScratchProject project = new ScratchProject(projectFile);
            project.updateSrcImage(args[1]);
            // updateSrcImage leaves srcImage null when the file cannot be loaded.
            if (project.srcImage == null)
            {
                Console.WriteLine("No image in " + args[1]);
                return 1;
            }

            Scratch scratch = new Scratch();
            // Clear sets the defaults, including rate and velocity of 100, before any field is
            // filled in.
            scratch.Clear();
            scratch.scratchName = Path.GetFileNameWithoutExtension(args[1]);
            // Each scratch image is a new Bitmap, so it does not share pixels with the project's
            // source image.
            scratch.processedImage = new Bitmap(project.srcImage);
            scratch.preProcessedScratchRegion = new Bitmap(project.srcImage);
            // Reads one reading per line and skips blank lines. The invariant culture makes "1.5"
            // parse the same on any locale, and a line that is not a number throws.
            scratch.scratchData.data.NormalLoad = File.ReadAllLines(args[2]).Where(l => l.Trim().Length > 0).Select(l => double.Parse(l, CultureInfo.InvariantCulture)).ToArray();
            scratch.scratchData.data.CaptureRate = scratch.scratchData.rate;
            scratch.scratchData.data.Velocity = scratch.scratchData.velocity;
            // Refresh needs the rate and velocity copied in first: 200 readings at 100 a second
            // and 100 mm/s give a Length of 200 mm.
            scratch.scratchData.data.Refresh();
            // Copies Length, rate and velocity back into the scratch's settings.
            scratch.UpdateScratchFromData();
            project.addScratch(scratch);

            BinaryFormatter formatter = new BinaryFormatter();
            // File.Create overwrites any earlier project at this path.
            using (FileStream file = File.Create(projectFile))
            {
                formatter.Serialize(file, project);
            }
            using (FileStream file = File.OpenRead(projectFile))
            {
                project = (ScratchProject)formatter.Deserialize(file);
            }
            Console.WriteLine("Project saved and loaded: " + projectFile);

            // The loaded project holds its own deserialized scratch objects, and this one is the
            // scratch added above.
            Scratch loaded = project.scratches[0];
            ScratchImageViewer viewer = new ScratchImageViewer();
            viewer.displayScratch = loaded;
            viewer.targetScratch = loaded;
            viewer.ScratchImage.Image = loaded.processedImage;
            viewer.ScratchRawImage.Image = loaded.preProcessedScratchRegion;
            // The two viewers hold references to each other, so moving the cursor in either one
            // moves the line in both.
            viewer.SDV = new ScratchDataViewer.ScratchDataViewer(loaded.scratchData.data);
            viewer.SDV.SIV = viewer;
            viewer.SDV.Show();
            // Blocks until the image viewer closes.
            Application.Run(viewer);
            return 0;
        }
    }
}
