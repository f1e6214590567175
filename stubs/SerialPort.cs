// A stand-in for the serial port and the machine's two controllers behind it (HeadXMotion at
// address 16, LoadGenerator at 17), used where Mono's SerialPort cannot run QCCOM. It is not a
// port: it keeps the settings it is given and answers each line written as the controllers do.
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public class SerialPort
    {
        /// <summary>
        /// For tests only: when set, the next line written is answered with exactly this text
        /// instead, once.
        /// </summary>
        public static string NextReply;

        /// <summary>
        /// For tests only: when set, the reply to the next line written ends with this text, which
        /// reaches the buffer just after the first read of it, as bytes still on the line do.
        /// </summary>
        public static string ArrivesAfterRead;

        public int BaudRate;
        public Parity Parity;
        public Encoding Encoding;
        public StopBits StopBits;
        public int DataBits;
        public string NewLine;
        public int ReceivedBytesThreshold;
        public int WriteTimeout;
        public int ReadTimeout;
        public string PortName = "COM1";
        public bool IsOpen;

        public event SerialDataReceivedEventHandler DataReceived;

        private StringBuilder received = new StringBuilder();
        private object line = new object();
        private string stillOnTheLine;

        public static string[] GetPortNames()
        {
            return new string[] { "COM1" };
        }

        public void Open()
        {
            IsOpen = true;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public void WriteLine(string text)
        {
            string reply = Interlocked.Exchange(ref NextReply, null);
            if (reply == null)
            {
                reply = Answer(text);
            }
            stillOnTheLine = Interlocked.Exchange(ref ArrivesAfterRead, null);
            if (!string.IsNullOrEmpty(reply))
            {
                new Thread(() => Arrive(reply)) { IsBackground = true }.Start();
            }
        }

        // "@16" or "@17" alone is a poll, answered with the status words of an idle controller
        // whose command is done; "@16 ..." or "@17 ..." is a command, acknowledged. The reply
        // names the controller in hex.
        private static string Answer(string text)
        {
            string[] fields = text.Split(' ');
            if (fields[0] != "@16" && fields[0] != "@17")
            {
                return null;
            }
            string address = int.Parse(fields[0].Substring(1)).ToString("X");
            return fields.Length == 1 ? "# " + address + " 0000 2000\r" : "* " + address + "\r";
        }

        // The reply reaches the buffer a few milliseconds after the command; DataReceived is
        // raised once a handler is attached, within a second, else the reply stays unread.
        private void Arrive(string reply)
        {
            Thread.Sleep(5);
            lock (received)
            {
                received.Append(reply);
            }
            for (int waited = 0; waited < 1000; waited += 5)
            {
                lock (line)
                {
                    SerialDataReceivedEventHandler handler = DataReceived;
                    if (handler != null)
                    {
                        handler(this, null);
                        // Bytes that reached the buffer while the handler ran raise it again.
                        if (received.Length > 0)
                        {
                            handler(this, null);
                        }
                        return;
                    }
                }
                Thread.Sleep(5);
            }
        }

        public string ReadExisting()
        {
            lock (received)
            {
                string text = received.ToString();
                received.Clear();
                received.Append(stillOnTheLine);
                stillOnTheLine = null;
                return text;
            }
        }
    }
}
