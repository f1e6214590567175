/*
 * Drives QCCOM against the SerialPort class built into its assembly, whose static fields let a
 * test choose the next reply. The tests check port selection, packet replies and how their first
 * character is read, the status words, halts, and the trimming of comlog.log. The checks read the
 * log written by the last QCCOM after it is disposed.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using COMClass;
using ScratchOperatingSoftware;
using Xunit;

// Every QCCOM writes comlog.log, so these tests run one at a time.
public class MachineLinkTests
{
    /// <summary>
    /// comlog.log and debug.log live under the user's application data.
    /// </summary>
    static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Scratch Operating Software");
    static readonly string ComLog = Folder + "\\comlog.log";

    /// <summary>
    /// Each test that needs an open link comes through here, so a failure to select or open the
    /// port shows up at once.
    /// </summary>
    static QCCOM Open()
    {
        QCCOM qc = new QCCOM();
        qc.TimeOut = 100;
        Assert.True(qc.SelectPort("COM1"));
        Assert.True(qc.OpenPort());
        return qc;
    }

    // The stand-in's answer to the next line written, where the library is built with stubs/SerialPort.cs.
    static void NextReply(string text)
    {
        // SerialPort is looked up by reflection because it lives in QCCOM's assembly. A null value
        // restores the normal answer.
        typeof(QCCOM).Assembly.GetType("System.IO.Ports.SerialPort").GetField("NextReply").SetValue(null, text);
    }

    static void ArrivesAfterRead(string text)
    {
        // The reply first arrives cut short and the rest turns up after the first read, so
        // ReadPacket has to keep reading until the reply is whole.
        typeof(QCCOM).Assembly.GetType("System.IO.Ports.SerialPort").GetField("ArrivesAfterRead").SetValue(null, text);
    }

    // What the last QCCOM wrote to comlog.log, read after its Dispose.
    static string LastLog()
    {
        string text = File.ReadAllText(ComLog);
        // Each QCCOM writes this marker when it starts, so the last one begins the newest log.
        return text.Substring(text.LastIndexOf("Start Operating Software"));
    }

    [Fact]
    public void PortIsChosenFromTheListAndOpenedOnlyOnceSelected()
    {
        using (QCCOM qc = new QCCOM())
        {
            Assert.Contains("COM1", qc.GetPortNames());
            // OpenPort fails while no port is selected, and an unknown name selects nothing.
            Assert.False(qc.OpenPort());
            Assert.False(qc.SelectPort("COM9"));
            Assert.False(qc.OpenPort());
            Assert.True(qc.SelectPort("COM1"));
            Assert.True(qc.OpenPort());
            Assert.Equal("COM1", qc.PortName);
        }
    }

    [Fact]
    public void PacketIsSentAndItsReplyReadWithLineNoiseFilteredOut()
    {
        using (QCCOM qc = Open())
        {
            string reply = "";
            Assert.True(qc.SendPacket(Controllers.LoadGenerator, "145"));
            Assert.Equal(ControllerResponse.ACK, qc.ReadPacket(ref reply));
            // LoadGenerator is address 17, which the reply gives in hex as 11.
            Assert.Equal("* 11\r", reply);

            // The bell and 0xFF bytes are line noise, and ReadPacket drops them.
            NextReply("\u0007# 10\u00ff 0000 2000\r");
            Assert.True(qc.SendCommand("@16 7"));
            Assert.Equal(ControllerResponse.Data, qc.ReadPacket(ref reply));
            Assert.Equal("# 10 0000 2000\r", reply);

            NextReply("# 10 00");
            ArrivesAfterRead("00 2000\r");
            Assert.True(qc.SendCommand("@16 7"));
            Assert.Equal(ControllerResponse.Data, qc.ReadPacket(ref reply));
            Assert.Equal("# 10 0000 2000\r", reply);
        }
        // Written lines are logged with the prefix "W: " and the controller's address.
        Assert.Contains("W: @17 145", LastLog());
    }

    [Theory]
    [InlineData("# 10 0000 2000\r", ControllerResponse.Data)]
    [InlineData("! 10\r", ControllerResponse.CommandError)]
    [InlineData("* 10\r", ControllerResponse.ACK)]
    [InlineData("? 10\r", ControllerResponse.ParseError)]
    [InlineData("* 10", ControllerResponse.TimeOut)]
    [InlineData("", ControllerResponse.TimeOut)]
    public void ReadPacketTellsTheReplyByItsFirstCharacter(string sent, ControllerResponse expected)
    {
        using (QCCOM qc = Open())
        {
            string reply = "";
            NextReply(sent);
            qc.SendCommand("@16 7");
            Assert.Equal(expected, qc.ReadPacket(ref reply));
        }
    }

    [Fact]
    public void ReadPacketWithNoPortSelectedIsNak()
    {
        using (QCCOM qc = new QCCOM())
        {
            qc.TimeOut = 100;
            string reply = "";
            // With no port, ReadPacket gives NAK and both sends give false.
            Assert.Equal(ControllerResponse.NAK, qc.ReadPacket(ref reply));
            Assert.False(qc.SendPacket(Controllers.HeadXMotion, "145"));
            Assert.False(qc.SendCommand("@16 145"));
        }
    }

    [Fact]
    public void RestartResetAndZeroAreAcknowledged()
    {
        using (QCCOM qc = Open())
        {
            Assert.True(qc.RestartController(Controllers.HeadXMotion));
            Assert.True(qc.ResetPSW(Controllers.LoadGenerator));
            Assert.True(qc.ZeroEncoder(Controllers.LoadGenerator));
            NextReply("! 11\r");
            // An error reply makes ZeroEncoder return false.
            Assert.False(qc.ZeroEncoder(Controllers.LoadGenerator));
        }
        string log = LastLog();
        // Restart is the only @16 command here, so the log shows it as "@16 4".
        Assert.Contains("W: @16 4", log);
        Assert.Contains("W: @17 1 65535", log);
        Assert.Contains("W: @17 145", log);
    }

    [Theory]
    [InlineData(null, ControllerResponse.CommandComplete)]
    [InlineData("# 10 0001 0001\r", ControllerResponse.CommandError)]
    [InlineData("# 10 0000 0001\r", ControllerResponse.CommandInProgress)]
    [InlineData("# 10\r", ControllerResponse.CommandInProgress)]
    [InlineData("# 10 00x0 2000\r", ControllerResponse.ParseError)]
    [InlineData("* 10\r", ControllerResponse.ACK)]
    public void PorReadsTheControllersStatusWords(string sent, ControllerResponse expected)
    {
        using (QCCOM qc = Open())
        {
            NextReply(sent);
            Assert.Equal(expected, qc.POR(Controllers.HeadXMotion));
        }
    }

    [Fact]
    public void HaltSendsTheHaltPacketThreeTimes()
    {
        using (QCCOM qc = Open())
        {
            Assert.True(qc.HaltAndReset(Controllers.HeadXMotion));
        }
        // The halt packet is logged three times for one HaltAndReset.
        Assert.Equal(3, LastLog().Split('\n').Count(l => l.Contains("W: @16 3 -1")));
    }

    [Fact]
    public void MachineIsAvailableWhenBothControllersAnswer()
    {
        using (QCCOM qc = Open())
        {
            Assert.True(qc.MachineIsAvailable());
        }
        using (QCCOM qc = new QCCOM())
        {
            qc.TimeOut = 100;
            // With no port selected the machine is never available.
            Assert.False(qc.MachineIsAvailable());
        }
    }

    [Fact]
    public void EmergencyHaltCutsTheReadShortAndRefusesCommandsUntilCleared()
    {
        using (QCCOM qc = Open())
        {
            // The long TimeOut makes sure that only EmergencyHalt can end the read within the 2
            // second Join.
            qc.TimeOut = 10000;
            string reply = "";
            ControllerResponse result = ControllerResponse.NAK;
            Thread read = new Thread(() => result = qc.ReadPacket(ref reply));
            read.Start();
            Thread.Sleep(200);
            qc.EmergencyHalt(ControllerResponse.EmergencyHalt, "test");
            Assert.True(read.Join(2000));
            Assert.Equal(ControllerResponse.EmergencyHalt, result);

            Assert.False(qc.SendPacket(Controllers.HeadXMotion, "145"));
            Assert.False(qc.SendCommand("@16 145"));
            // The true argument lets a command through during an emergency halt; the others stay
            // refused until ClearEmergencyHalt.
            Assert.True(qc.SendCommand("@16 3 -1", true));
            qc.ClearEmergencyHalt();
            Assert.True(qc.SendPacket(Controllers.HeadXMotion, "145"));
        }
    }

    [Fact]
    public void ComLogKeepsItsNewerHalfPastEightMiB()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllLines(ComLog, Enumerable.Range(0, 700000).Select(i => "line " + i.ToString("D7")));
        new QCCOM().Dispose();
        string text = File.ReadAllText(ComLog);
        Assert.DoesNotContain("line 0349999", text);
        Assert.StartsWith("line 0350000", text);
        Assert.Contains("line 0699999", text);
        Assert.Contains("Start Operating Software", text);
    }

    [Fact]
    public void DebugConsoleWritesToDebugLogAndComLog()
    {
        // The Guid keeps an older log from satisfying the check.
        string text = "debug line " + Guid.NewGuid();
        using (QCCOM qc = new QCCOM())
        {
            DebugConsole.QC = qc;
            DebugConsole.WriteLine(text);
            // The QC reference is cleared before the QCCOM is disposed.
            DebugConsole.QC = null;
        }
        Assert.Contains("L: DBC:\t" + text, LastLog());
        // debug.log is closed before the test reads it.
        DebugConsole.Close();
        Assert.Contains(text, File.ReadAllText(Folder + "\\debug.log"));
    }
}
