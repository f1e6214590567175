using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Timers;
using System.Threading;
using ZedGraph;
using System.Windows.Forms;
using System.IO;
using System.Runtime.InteropServices;
using ScratchOperatingSoftware;

namespace COMClass
{
   /// <summary>
   /// Serial link to the head-motion and load controllers; one ReadPacket may be outstanding at a
   /// time, since Packet, the timer and Signal are shared by all reads.
   /// </summary>
   public class QCCOM : IDisposable
   {
       #region Members
       //These variables are used to keep track of command timeouts
       public int TimeOut;
       /// <summary>
       /// Extra milliseconds past TimeOut before a read gives up even while replies keep arriving;
       /// 0 means the first deadline is also the final one.
       /// </summary>
       public int FinalTimeOut = 0;

       public string PortName = "";
      
       public string Packet;  //String used to transmit the command
       private SerialPort QCCOMPort;  //Port on which the machine is connected

       /// <summary>
       /// Punctuation kept by FilterCharacters besides letters and digits; '\r' must stay here or
       /// no packet would ever be seen as complete.
       /// </summary>
       char[] ValidChars = { '@', '!', '#', ' ', '\r', '*', '&', '|', '%', '$', '/', '-' };

       private bool PortSelected = false;
       public string[] PortList;  //List of available COM ports in the system
       string Exception; //Exceptions that might have occured with the serial port - sharing etc
       
       System.Timers.Timer TimeOutClock; //Timer that the application uses to keep track of command timeouts 
       private bool SerialHandlerAttached = false; //Bool to determine if the serial handler subroutines are hooked up to the serial port events
       private bool TimedOut = false; //Flag set if the command timed out
       private bool EmergencyHaltSet = false;  //Flag set if communications have halted

       /// <summary>
       /// Released by the data handler, the timeout handler or EmergencyHalt; ReadPacket blocks on
       /// it and resets it after waking.
       /// </summary>
       public ManualResetEvent Signal;  //Signal event - set when the read command is executed.
       private System.IO.Ports.SerialDataReceivedEventHandler SDREH; //Serial data received event handler - Called whenever the serial port receives data
       private System.Timers.ElapsedEventHandler EEH; //Timeout event handler - Called when the timeout clock elapses
       /// <summary>
       /// Millisecond deadlines from DateTime ticks; RunFinally is RunCommandUntil plus
       /// FinalTimeOut and is never extended.
       /// </summary>
       long RunCommandUntil = 0;
       long RunFinally = 0;

       public ControllerResponse EmergencyHaltResponse;
       public string LastSent;
       public string LastReceived;

       public ReaderWriterLockSlim MessageGate;
       
       public FileStream fp;
       public StreamWriter sr;
       
       #endregion

       #region Constructor

       public QCCOM()
       {

           try
           {
               // Create the Scratch Operating Software AppData Directory.
               Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software"));

               // Open the log file, create it if it doesn't exist.
               if (File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log"))
               {
                   FileInfo f = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log");

                   // Above 8 MiB (8388608 bytes) the log keeps only its newer half before
                   // appending.
                   if(f.Length > 8388608)
                   {
                       List<string> logfiletrunc = new List<string>(File.ReadAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log", Encoding.UTF8));
                       // For 7 lines this keeps GetRange(4, 3), the last three; an odd count drops
                       // the middle line too.
                       File.WriteAllLines(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log", logfiletrunc.GetRange((int)Math.Ceiling((double)logfiletrunc.Count / 2), (int)Math.Floor((double)logfiletrunc.Count / 2)).ToArray());
                   }

                   fp = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log", FileMode.Append, FileAccess.Write);
               }
               else
               {
                   fp = new FileStream(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log", FileMode.Create, FileAccess.Write);
               }

               // Opened once and written from the UI thread and the serial and timer threads;
               // every write is wrapped in try/catch so logging can never stop communications.
               sr = new StreamWriter(fp);

               // Print out the new entries.
               sr.WriteLine();
               sr.WriteLine();
               sr.WriteLine("Start Operating Software: [" + System.Windows.Forms.Application.ProductVersion + "] " + DateTime.Now.ToLongDateString() + " " + DateTime.Now.ToLongTimeString());
               sr.WriteLine();
               sr.WriteLine();

               DebugConsole.WriteLine("Communications log opened for recording at " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log");
           }
           catch
           {
               MessageBox.Show("Communications log could not be opened for recording at " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software") + "\\comlog.log");
           }

           PortList = SerialPort.GetPortNames();

           //Initialize communications port
           QCCOMPort = new SerialPort();

           // 57600 baud, 8 data bits, no parity, two stop bits; these must match the controllers
           // or replies arrive garbled.
           QCCOMPort.BaudRate = 57600;
           QCCOMPort.Parity = Parity.None;
           QCCOMPort.Encoding = Encoding.ASCII;
           QCCOMPort.StopBits = StopBits.Two;
           QCCOMPort.DataBits = 8;
           // WriteLine appends this carriage return, which the controllers take as end of command,
           // just as a received '\r' ends a reply.
           QCCOMPort.NewLine = "\r";
           QCCOMPort.ReceivedBytesThreshold = 1;
           QCCOMPort.WriteTimeout = 100;
           QCCOMPort.ReadTimeout = 100;

           EmergencyHaltSet = false;

           SerialHandlerAttached = false;
           MessageGate = new ReaderWriterLockSlim();

           TimeOutClock = new System.Timers.Timer();
           TimeOutClock.Enabled = false;

           Signal = new ManualResetEvent(false);

           // Handlers are built once and kept so the same instances can be added and removed on
           // every read.
           SDREH = new System.IO.Ports.SerialDataReceivedEventHandler(COMPort_DataReceived);
           EEH = new System.Timers.ElapsedEventHandler(TimeOutClock_Elapsed);

       }

       #endregion

       #region Communications Functions
       public bool IsEmergencyHaltSet()
       {
           return EmergencyHaltSet;
       }

       //This function will halt all communications until a reset condition has been met
       public void EmergencyHalt(ControllerResponse Response, string Method)
       {
           try
           {

               LogMessage(" EMERGENCYHALT: " + Method + ": " + Response.ToString());

               EmergencyHaltSet = true;

               TimeOutClock.Enabled = false;

               EmergencyHaltResponse = Response;

               if (SerialHandlerAttached == true)
                {
                    QCCOMPort.DataReceived -= SDREH; //Remove the serial data received event handler from the port
                    TimeOutClock.Elapsed -= EEH; //Remove the timer event handler from the timer object

                    SerialHandlerAttached = false; //Set the state flag to indicate that the port is no longer hooked up

                    Signal.Set();

                }
           }
           catch (Exception ex)
           {
               MessageBox.Show(ex.ToString());
           }
       }


       //Use this function to clear an emergency halt condition. YOU SHOULD BE SURE TO DO SOMETHING TO ADDRESS THE REASON FOR THE HALT BEFORE YOU RESET.
       public void ClearEmergencyHalt()
       {
           EmergencyHaltSet = false;
       }

       //This event handler is executed when the timeout clock expires. It is the purpose of this function to force the data read operation to exit if
       //the head controller doesn't acknowledge a command in a timely fashion. This way we don't need the control shouldn't wait forever for a response
       //from an uncommunicative machine.
       private void TimeOutClock_Elapsed(object sender, ElapsedEventArgs e)
       {

           long Now = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond;

           if (Packet != null && Packet.Length > 0)
           {
               // Any partial data received pushes the soft deadline out by twice TimeOut on each
               // tick, so a slow but talking controller is not cut off before RunFinally.
               RunCommandUntil += TimeOut*2;  //we double the timeout when the machine responds.
           }


           //exit if we're timed out, or if we're way past the data timeout clock. 
           if (Now > RunCommandUntil || Now >= RunFinally)
           {

               TimedOut = true;


               //Disable the timer
               TimeOutClock.Enabled = false;


               // Release the serial port event handler and the timer, no need to watch timeouts or watch incoming serial data at this point.
               TimeOutClock.Elapsed -= EEH;
               QCCOMPort.DataReceived -= SDREH;
                SerialHandlerAttached = false;

               Signal.Set();

           }
       }

       //Use this function to write a halt command to the specified task controller.
       public void SendHaltPacket (Controllers Controller)
       {

           // The halt command is command 3 with argument -1 sent to the controller address, e.g.
           // "@16 3 -1" for HeadXMotion.
           string Halt = "@" + ((int)Controller).ToString() + " 3 -1";

           //Send the command - we don't care how it turns out because in an emergency situation it may have taken the machine down
           WriteQCLine(Halt);

           return;
       }

       //This is the function that commands to the machine are actually written through
       public void WriteQCLine(string Message)
       {
           try
           {
               sr.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " W: " + Message);
           }
           catch{}

           if (QCCOMPort.IsOpen)
           {
               try
               {
                   //log it
                   LogMessage("Writing to Serial Port: " + Message);

                   //transmit it
                   QCCOMPort.WriteLine(Message);
               }
               catch                                                                 
               {
                   DebugConsole.WriteLine("Could not send data to the machine!"); //Could not send data to the machine
                   MessageBox.Show("Could not send data to the machine!", "Critical Error", MessageBoxButtons.OK, MessageBoxIcon.Hand, MessageBoxDefaultButton.Button1);
                   // A failed write is treated as fatal and the whole application exits.
                   System.Windows.Forms.Application.Exit();
               }
           }
           else
           {
               LogMessage("COM Port is not open.");
           }
       }

       public void LogMessage(string Message)
       {
           try
           {
               sr.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " L: " + Message);
           }
           catch { }
       }

       //This routine sends a command to the machine and doesn't expect a response
       public bool SendCommand(string Packet, bool NoMatterWhat = false)
       {

           //EmergencyHalts can be resolved like this, if it was programmed to application exit, we should exit regardless
           if (EmergencyHaltSet == true && NoMatterWhat == false)
           {
               return false;
           }

           //if the port is open and the enclosureserver is not enabled
           if (PortSelected == true && QCCOMPort.IsOpen == true)
           {

               WriteQCLine(Packet);

               DebugConsole.WriteLine("\tSEND: " + Packet);
               return true;
           }

           return false;

       }

       //Sends a packet to a task controller - uses the classic controller identification, command format structure.
       public bool SendPacket(Controllers Controller, string Message)
       {
           //EmergencyHalts can be resolved like this, if it was programmed to application exit, we should exit regardless
           if (EmergencyHaltSet == true)
           {
               return false;
           }

           //if the port is open and the enclosureserver is not enabled
           if (PortSelected == true && QCCOMPort.IsOpen == true)
           {

               string res;

               //add the controller identifier to the string for the controller to receive it
               res = "@" + ((int)Controller).ToString() + " " + Message;
           
               WriteQCLine(res);

               return true;
           }
           return false;
       }

       //This function tells the machine controller to restart
       public bool RestartController(Controllers Controller)
       {

           string Message = "4";
           string Reply = "";

           SendPacket(Controller, Message); //Send the command

           if (ControllerResponse.ACK == ReadPacket(ref Reply))
           {
               return true;
           }
           else
           {
               return false;
           }
       }

       public ControllerResponse POR(Controllers Controller)
       {

           string Msgsnd;
           int Hex, Hex2;

           Msgsnd = "@" + ((int)Controller).ToString();

           LogMessage(Msgsnd);
           WriteQCLine(Msgsnd);

           ControllerResponse ret = ReadPacket(ref Msgsnd);

           // Only Data replies carry status; any other response is passed back unchanged.
           if (ControllerResponse.EmergencyHalt != ret && ControllerResponse.Data == ret)
           {
               // A status reply is expected as at least four space-separated fields with hex words
               // in fields 2 and 3; too few fields land in the catch and count as in progress.
               string[] MessageSplit = Msgsnd.Split(new char[] {' ', '\r'});
               Hex = 0;
               Hex2 = 0;

               try
               {

                   if (System.Int32.TryParse(MessageSplit[3], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out Hex) == false)
                   {
                       return ControllerResponse.ParseError;

                   }

                   Hex = System.Convert.ToInt32(MessageSplit[3], 16);

                   if (System.Int32.TryParse(MessageSplit[2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out Hex2) == false)
                   {
                       return ControllerResponse.ParseError;
                   }

                   Hex2 = System.Convert.ToInt32(MessageSplit[2], 16);

                   // Bit 0x2000 in field 3 marks the command complete; otherwise both words
                   // non-zero means an error.
                   if ((Hex & 8192) > 0)
                   {
                       LogMessage("POR: Command Complete");
                       return ControllerResponse.CommandComplete;
                   }
                   else if (Hex > 0 && Hex2 > 0)
                   {
                       LogMessage("POR: Command Error");
                       return ControllerResponse.CommandError;
                   }
                   else
                   {
                       LogMessage("POR: Command In Progress");
                       return ControllerResponse.CommandInProgress;
                   }
               }
               catch
               {
                   LogMessage("POR: Command In Progress");
                   return ControllerResponse.CommandInProgress;
               }
               


           }
           else
               return ret;
       }

       //Use this function to reset the serial port interlock switch on the specified task controller
       public bool ResetPSW(Controllers Controller)
       {


           // Command 1 with 65535 resets the serial port interlock on that controller.
           SendPacket(Controller, "1 65535");
           string Reply = "";
           if (ControllerResponse.ACK == ReadPacket(ref Reply))
           {
               return true;
           }
           else
           {
               return false;
           }

       }


       //Use this function to zero the HMI load sensor
       public bool ZeroEncoder(Controllers Controller)
       {

           SendPacket(Controller, "145");
           string Reply = "";
           if (ControllerResponse.ACK == ReadPacket(ref Reply))
           {
               return true;
           }
           else
           {
               return false;
           }

       }


       //This function will send a halt and reset the control
       public void Halt(Controllers Controller)
       {
           // Sent three times 4 ms apart so one lost packet does not leave the axis moving; no
           // reply is read.
           SendHaltPacket(Controller);
           Thread.Sleep(4);
           SendHaltPacket(Controller);
           Thread.Sleep(4);
           SendHaltPacket(Controller);

       }//end sub

       //This function will send a halt, reset and tell the specifed task controll to reset
       public bool HaltAndReset(Controllers Controller)
       {
           Halt(Controller);

           return true;

       }//end sub

       /// <summary>
       /// Resets both interlocks twice, then polls each controller; EmergencyHalt also counts as
       /// present, since it only proves a pending read was cut short.
       /// </summary>
       public bool MachineIsAvailable()
        {

            Thread.Sleep(100);
            ResetPSW(Controllers.HeadXMotion);

            Thread.Sleep(100);
            ResetPSW(Controllers.HeadXMotion);

            Thread.Sleep(100);

            ResetPSW(Controllers.LoadGenerator);

            Thread.Sleep(100);

            ResetPSW(Controllers.LoadGenerator);

            Thread.Sleep(100);

            ControllerResponse rep = POR(Controllers.HeadXMotion);

            if (ControllerResponse.Data == rep || ControllerResponse.ACK == rep || ControllerResponse.CommandComplete == rep || ControllerResponse.EmergencyHalt == rep)
            {
                Thread.Sleep(100);

                ResetPSW(Controllers.HeadXMotion);

                Thread.Sleep(100);

                rep = POR(Controllers.LoadGenerator);

                if (ControllerResponse.Data == rep || ControllerResponse.ACK == rep || ControllerResponse.CommandComplete == rep || ControllerResponse.EmergencyHalt == rep)
                {
                    Thread.Sleep(100);

                    ResetPSW(Controllers.LoadGenerator);

                    return true;
                }

                // Packet here holds whatever the last POR read left behind.
                LogMessage(" MIA: Bad Response Load Generator " + Packet + " " + rep.ToString());
                Thread.Sleep(500);
                return false;
             }
            else
            {
                LogMessage(" MIA: Bad Response Head Controller " + Packet + " " + rep.ToString());
                Thread.Sleep(500);
                return false;
            }

        }

       //This routine reads a packet until a valid end of line character is transmitted by the controller
       public ControllerResponse ReadPacket(ref string Message)
       {

           // Cleared before hooking up handlers so bytes from an earlier reply never prefix this
           // one.
           Packet = "";
           Signal.Reset();

           QCCOMPort.ReadTimeout = TimeOut;

           if (PortSelected == true)
           {

               QCCOMPort.DataReceived += SDREH; //Restore the serial handler routines
               SerialHandlerAttached = true; //Set the state flag to indicate that the port is now hooked up

               QCCOMPort.ReceivedBytesThreshold = 1;

               TimedOut = false; //clear the flag
               TimeOutClock.Interval = TimeOut; //Set the timeout clock to the desired time
               TimeOutClock.Elapsed += EEH; //Hook up the event handler that will be called when the timeout clock expires
               // Deadlines are set after the timer starts; TimeOut must be positive or the timer
               // interval is rejected.
               TimeOutClock.Enabled = true; //Enable the timeout clock, this way once the function is called we don't have to worry about missing a valid message

               RunCommandUntil = DateTime.Now.Ticks / TimeSpan.TicksPerMillisecond + TimeOut;
               RunFinally = RunCommandUntil + FinalTimeOut;
               Signal.WaitOne();
               // Reset after waking so the next read waits again; a Set raised after that, with
               // no read pending, is cleared when the next read starts.
               Signal.Reset(); //Set the event wait state. The wait function will wait for the signal event to be set.

               Message = Packet;

               LogMessage("Received Message: " + Message);


               // Halt is checked before timeout since EmergencyHalt may fire during a read that
               // also timed out.
               if (EmergencyHaltSet == true)
               {
                   return ControllerResponse.EmergencyHalt;
               }

               if (TimedOut == true)
               {
                   return ControllerResponse.TimeOut;
               }

               if (Packet != null && Packet.Length > 0)
               {
                   // The first character selects the kind: '#' data, '!' error, '*' acknowledge;
                   // anything else is a parse error.
                   switch (Packet[0])
                   {
                       case '#':
                           return ControllerResponse.Data;

                       case '!':
                           return ControllerResponse.CommandError;

                       case '*':
                           return ControllerResponse.ACK;

                       default:
                           return ControllerResponse.ParseError;

                   }
               }
               else
               {
                   return ControllerResponse.ShortPacket;
               }
           }
           // NAK here means no port was ever selected, not a refusal from the machine.
           return ControllerResponse.NAK;
       }

       /// <summary>
       /// Keeps ASCII letters, digits and ValidChars; line noise and other bytes are dropped.
       /// </summary>
       private string FilterCharacters(string input)
       {
           StringBuilder output = new StringBuilder();

           for (int i = 0; i < input.Length; i++)
           {

               char ch = input[i];

               if ((ch >= '0' && ch <= '9') || (ch >= 'A' && ch <= 'Z') || (ch >= 'a' && ch <= 'z'))
               {
                   output.Append(ch);
               }
               else if (ValidChars.Contains(ch) == true)
               {
                   output.Append(ch);

               }


           }

           return output.ToString();

       }


       //The data is collected in a buffer, this buffer is filtered for only the correct input, then the buffer is checked until it has a full packet
       //The packet is sent to the caller in the packet property
       private void COMPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
       {
           //If emergency halt is set, flush everything out and exit.
           if (EmergencyHaltSet == true)
           {
               EmergencyHalt(EmergencyHaltResponse, "COMPort_DataReceived()");
               QCCOMPort.DataReceived -= SDREH; //Remove the serial data received event handler from the port
               TimeOutClock.Elapsed -= EEH; //Remove the timer event handler from the timer object

               TimeOutClock.Enabled = false; //Stop the timeout clock

               SerialHandlerAttached = false; //Set the state flag to indicate that the port is no longer hooked up

               Signal.Set();

               return;
           }

           try
           {

               Packet += FilterCharacters(QCCOMPort.ReadExisting()); //Build Packet ignoring wild characters
               LogMessage("Building Packet: " + Packet);

               if(string.IsNullOrEmpty(Packet) == true)
               {
                   return;
               }

               //We have a complete sentence when we see a carriage return
               if ('\r' == Packet[Packet.Length - 1])
               {
                   QCCOMPort.DataReceived -= SDREH;

                   TimeOutClock.Elapsed -= EEH;


                   TimeOutClock.Enabled = false;
                   SerialHandlerAttached = false;

                   try
                   {
                       sr.WriteLine(DateTime.Now.ToString("HH:mm:ss.fff") + " R: " + Packet);
                   }
                   catch { }

                   Signal.Set();

               }
           }
           catch (Exception ex)
           {
               Console.WriteLine(ex.ToString());
           }

       }

       #endregion

       #region Port Management
       //Selects the port if it is in the list
       public bool SelectPort(string Name)
       {
           // Only names present at the last port scan can be chosen; call UpdatePortList after
           // hot-plugging.
           for (int i = 0; i < PortList.Length; i++)
           {
               if (Name == PortList[i])
               {
                   PortSelected = true;
                   PortName = Name;
                   return true;
               }
           }
           return false;
       }

       //Update the list of available ports
       public void UpdatePortList()
       {
           PortList = SerialPort.GetPortNames();
       }

       public string[] GetPortNames()
       {
           PortList = SerialPort.GetPortNames();
           return PortList;
       }
       //Attempt to open the port by name in the list
       public bool OpenPort()
       {
           LogMessage("Open Port " + QCCOMPort.PortName);

           bool Sucess;

           if (PortSelected == true)
           {
               try
               {


                   if (QCCOMPort.IsOpen == true)
                   {
                       QCCOMPort.Close();
                   }

                   // The port must be closed before PortName can change, so any open port is
                   // closed first.
                   QCCOMPort.PortName = this.PortName;
                   QCCOMPort.Open();
                   Sucess = true;


               }
               catch (Exception ex)
               {
                   // A failed open deselects the port, so SendPacket and ReadPacket refuse until
                   // SelectPort succeeds again.
                   PortSelected = false;
                   Exception = ex.ToString();
                   Sucess = false;
               }
           }
           else
               return false;

           return Sucess;
       }

       #endregion

       //This function cleans up memory and neatly closes the port and releases its event handlers
       public void Dispose()
       {
           try
           {
               sr?.Close();
               EEH = null;
               TimeOutClock.Dispose();

               if (QCCOMPort.IsOpen)
               {
                   QCCOMPort.Close();
               }
           }
           catch { }
           
       }
   }
}
