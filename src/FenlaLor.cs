/*
 * Runs as a Windows service that answers text commands from one named-pipe client by reading BIOS
 * token entries from the raw SMBIOS tables and by querying or changing token settings through the
 * WMI BFn class's DoBFn method. OnStart launches two endless threads. One recreates the pipe and
 * waits for a client whenever none is connected, then releases a semaphore. The other blocks on
 * that semaphore, collects bytes up to the '$' terminator and passes the trimmed text to
 * ParseCommand, which writes each reply to the same pipe followed by '$'. All token data lives in
 * static fields that "getBiosTokenParams" fills and that the enable and disable commands read
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO.Pipes;
using System.Threading;
using System.Text;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Management.Infrastructure;
using Microsoft.Management.Infrastructure.Options;
using CimType = Microsoft.Management.Infrastructure.CimType;
using System.Windows.Forms;
using System.Security.Principal;

namespace FenlaLor
{
    /// <summary>
    /// Holds all of its state in static fields, so every instance in the process shares one pipe,
    /// one pair of threads and one set of token results.
    /// </summary>
    public class FenlaLor : ServiceBase
    {
        /// <summary>
        /// Header of an SMBIOS structure of type 0xDA. Pack = 1 removes padding, so Marshal.SizeOf
        /// gives 1+1+2+2+1+4 = 11 bytes, matching the raw table bytes copied into it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DA_STRUCTURE
        {
            public byte Type;
            public byte Length;
            public UInt16 Handle;
            public UInt16 IoAddress;
            public byte IoCommand;
            public UInt32 SupportedCommands;
        }
        /// <summary>
        /// One token entry as it follows the header inside the table, 3 × 2 = 6 bytes with Pack =
        /// 1, read in the machine's byte order (little-endian on Windows).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct DA_TOKEN_ENTRY
        {
            public UInt16 TokenId;
            public UInt16 Location;
            public UInt16 Value;
        }
        /// <summary>
        /// Layout of the result buffer returned by DoBFn: 2+2+8×4 = 36 bytes, which is why every
        /// result is cut to 36 bytes before conversion. cbRES2 starts at offset 24 and is the only
        /// field read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct CMD_BUFFER
        {
            public UInt16 cbClass;
            public UInt16 cbSelect;
            public UInt32 cbARG1;
            public UInt32 cbARG2;
            public UInt32 cbARG3;
            public UInt32 cbARG4;
            public UInt32 cbRES1;
            public UInt32 cbRES2;
            public UInt32 cbRES3;
            public UInt32 cbRES4;
        }
        /// <summary>
        /// Shared by both threads: PipeConnectionThread replaces it and GetBytesThread reads from
        /// it. It stays null until the first pipe is created.
        /// </summary>
        private static NamedPipeServerStream serverPipe = null;
        private static Thread pipeConnectionThread = null, getBytesThread = null;
        private static bool CONSOLE_PRINT = false;
        /// <summary>
        /// Accumulates the characters of the current command. It is cleared after each command and
        /// on every new connection, so bytes left by a previous client never prefix the next
        /// command.
        /// </summary>
        private static String commandReceived = "";
        private static Char terminatorChar = '$';
        private static byte terminatorByte = Convert.ToByte(terminatorChar);
        private static Char separatorChar = '&';
        private static byte separatorByte = Convert.ToByte(separatorChar);
        /// <summary>
        /// Starts at 0 with a maximum of 1, so GetBytesThread blocks until PipeConnectionThread
        /// signals a new connection.
        /// </summary>
        private static Semaphore connectionSemaphore = new Semaphore(0, 1);
        /// <summary>
        /// Port and code are copied from the DA structure in which an FFP token was found. They
        /// stay 0 if none was found, and they are only reported to the client, never used here.
        /// </summary>
        static UInt16 DACommandPort = 0x00;
        static byte DACommandCode = 0x00;
        static DA_TOKEN_ENTRY Enable_FFP_Token = new DA_TOKEN_ENTRY();
        static DA_TOKEN_ENTRY Disable_FFP_Token = new DA_TOKEN_ENTRY();
        static DA_TOKEN_ENTRY Enable_WSMT_Token = new DA_TOKEN_ENTRY();
        static DA_TOKEN_ENTRY Disable_WSMT_Token = new DA_TOKEN_ENTRY();
        static bool FFP_Token_Found = false, FFP_Token_Status = false; 
        static bool WSMT_Token_Found = false, WSMT_Token_Status = false;
        /// <summary>
        /// Token IDs matched against SMBIOS token entries. The enable IDs are also written into the
        /// DoBFn request in GetTokenStatus_WMI.
        /// </summary>
        const UInt16 ENABLE_FFP_TOKEN = 677;
        const UInt16 DISABLE_FFP_TOKEN = 678;
        const UInt16 ENABLE_WSMT_TOKEN = 1260;
        const UInt16 DISABLE_WSMT_TOKEN = 1261;
        /// <summary>
        /// Each Found flag becomes true only when its count is exactly 2 after a scan.
        /// </summary>
        static int N_FFP_Tokens = 0, N_WSMT_Tokens = 0;
        /// <summary>
        /// Reply text for the enable and disable commands. SetFFPTokenStatus_WMI sets it before
        /// ParseCommand sends it.
        /// </summary>
        static string newTokenStatus;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// CONSOLE_PRINT is false and never assigned, so this prints nothing unless that field is
        /// changed.
        /// </summary>
        private static void PrintDebug(String message)
        {
            if (CONSOLE_PRINT)
                Console.WriteLine(message);
        }

        /// <summary>
        /// Copies the first SizeOf bytes (11) of arr into unmanaged memory and marshals them into
        /// the struct. arr must hold at least that many bytes or Marshal.Copy throws, and any extra
        /// bytes are ignored.
        /// </summary>
        static DA_STRUCTURE FromBytes_DA_STRUCTURE(byte[] arr)
        {
            DA_STRUCTURE str = new DA_STRUCTURE();

            int size = Marshal.SizeOf(str);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            Marshal.Copy(arr, 0, ptr, size);

            str = (DA_STRUCTURE)Marshal.PtrToStructure(ptr, str.GetType());
            Marshal.FreeHGlobal(ptr);

            return str;
        }
        //Cast from an byte array to a "DA_TOKEN_ENTRY" structure
        static DA_TOKEN_ENTRY FromBytes_DA_TOKEN(byte[] arr)
        {
            DA_TOKEN_ENTRY str = new DA_TOKEN_ENTRY();

            int size = Marshal.SizeOf(str);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            Marshal.Copy(arr, 0, ptr, size);

            str = (DA_TOKEN_ENTRY)Marshal.PtrToStructure(ptr, str.GetType());
            Marshal.FreeHGlobal(ptr);

            return str;
        }
        /// <summary>
        /// Same conversion for the 36-byte command buffer. Callers always pass exactly 36 bytes.
        /// </summary>
        static CMD_BUFFER FromBytes_CMD_BUFFER(byte[] arr)
        {
            CMD_BUFFER str = new CMD_BUFFER();

            int size = Marshal.SizeOf(str);
            IntPtr ptr = Marshal.AllocHGlobal(size);

            Marshal.Copy(arr, 0, ptr, size);

            str = (CMD_BUFFER)Marshal.PtrToStructure(ptr, str.GetType());
            Marshal.FreeHGlobal(ptr);

            return str;
        }
        public FenlaLor()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Each thread is created only while its field is null.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            if (pipeConnectionThread == null)
            {
                pipeConnectionThread = new Thread(new ThreadStart(PipeConnectionThread));
                pipeConnectionThread.Start();
            }
            if (getBytesThread == null)
            {
                getBytesThread = new Thread(new ThreadStart(GetBytesThread));
                getBytesThread.Start();
            }
        }

        

        protected override void OnStop()
        {
            AbortThreads();
        }

        protected override void OnShutdown()
        {
            AbortThreads();
            base.OnShutdown();
        }

        /// <summary>
        /// Each abort has its own try, so an exception from the first does not keep the second
        /// thread from being aborted.
        /// </summary>
        static void AbortThreads()
        {
            try
            {
                if (pipeConnectionThread != null)
                    pipeConnectionThread.Abort();
            }
            catch (Exception)
            {
            }
            try
            {
                if (getBytesThread != null)
                    getBytesThread.Abort();
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Polls the pipe state every millisecond. On the first pass serverPipe is null, so
        /// IsConnected throws, the catch marks the pipe broken, and that is what creates the first
        /// pipe.
        /// </summary>
        static void PipeConnectionThread()
        {
            for (; ; )
            {
                bool isBroken;
                try
                {
                    isBroken = !serverPipe.IsConnected;
                }
                catch (Exception ex)
                {
                    isBroken = true;
                    PrintDebug("PipeConnectionThread exception: " + ex);
                }
                if (isBroken)
                {
                    // Create a Access Control List (ACL) that allows Everyone (World)
                    PipeSecurity sec = new PipeSecurity();
                    // Grants ReadWrite to the World SID. The rule takes effect only on the
                    // non-Unix path, where sec is passed to the constructor.
                    sec.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), PipeAccessRights.ReadWrite, System.Security.AccessControl.AccessControlType.Allow));

                    PrintDebug("Pipe context cleared!");
                    // On the first pass Close is called on null, and the resulting exception is
                    // swallowed.
                    try
                    {
                        serverPipe.Close();
                        serverPipe.Dispose();
                        serverPipe = null;
                    }
                    catch
                    {
                    }
                    // Both paths allow a single instance with 1-byte in and out buffers. Unix uses
                    // byte mode and no access rules, and Windows uses message mode with the ACL
                    // above.
                    if (Environment.OSVersion.Platform == PlatformID.Unix)
                        serverPipe = new NamedPipeServerStream("BrariTixWmi_1.0.9.0_Pipe",PipeDirection.InOut,1,PipeTransmissionMode.Byte,PipeOptions.Asynchronous ,1, 1);
                    else
                        serverPipe = new NamedPipeServerStream("BrariTixWmi_1.0.9.0_Pipe",PipeDirection.InOut,1,PipeTransmissionMode.Message,PipeOptions.Asynchronous ,1, 1, sec);
                    PrintDebug("Waiting for a connection...");
                    // Blocks this thread until a client connects, so no new pipe is created while
                    // one is waiting.
                    serverPipe.WaitForConnection();
                    commandReceived = "";
                    PrintDebug("Pipe connected!");
                    // Wakes GetBytesThread, which waits on the semaphore whenever it sees no
                    // connection.
                    connectionSemaphore.Release();
                }
                Thread.Sleep(1);
            }
        }
        /// <summary>
        /// Reads one byte per call and dispatches a command when the '$' terminator arrives. For
        /// example, the bytes "getWMIServiceVersion$" add 20 characters, and then the '$' calls
        /// ParseCommand with that text.
        /// </summary>
        static void GetBytesThread()
        {
            for (; ; )
            {
                bool isConnected;
                try
                {
                    // Until the first pipe exists, serverPipe is null, and the resulting exception
                    // is treated as "not connected".
                    isConnected = serverPipe.IsConnected;
                }
                catch (Exception ex)
                {
                    isConnected = false;
                    PrintDebug("GetBytesThread exception: " + ex);
                }
                if (isConnected)
                {
                    var buffer = new byte[1];
                    // A read of 0 bytes means the client closed its end. Disconnect makes
                    // IsConnected false, so PipeConnectionThread then builds a fresh pipe.
                    if (serverPipe.Read(buffer, 0, 1) == 0)
                        serverPipe.Disconnect();
                    else if (Convert.ToChar(buffer[0]) != terminatorChar)
                    {
                        // Convert.ToChar maps each byte to the char with the same code, so only
                        // single-byte (ASCII) commands arrive intact.
                        commandReceived += Convert.ToChar(buffer[0]);
                    }
                    else
                    {
                        // Trim drops surrounding whitespace such as a trailing newline, because
                        // ParseCommand needs an exact match.
                        commandReceived = commandReceived.Trim();
                        PrintDebug("Received command: " + commandReceived);
                        try
                        {
                            // Only IOException is caught here, which covers a failed write after
                            // the client has gone.
                            ParseCommand(commandReceived);
                        }
                        catch (System.IO.IOException ex) // the client closed before its reply
                        {
                            PrintDebug("GetBytesThread exception: " + ex);
                        }
                        commandReceived = "";
                    }
                }
                else
                {
                    // Waits for PipeConnectionThread to report a new client, so this loop does not
                    // spin while disconnected.
                    connectionSemaphore.WaitOne();
                }
            }
        }

        /// <summary>
        /// Matches the whole command text, case-sensitively. Unknown commands get no reply and no
        /// terminator.
        /// </summary>
        static void ParseCommand(string cmd)
        {
            switch(cmd)
            {
                case "getWMIServiceVersion":
                    Version wmiServiceVersion = typeof(FenlaLor).Assembly.GetName().Version;
                    string result = "Ver:" + wmiServiceVersion;
                    PrintDebug(result);
                    byte[] versionBytes = Encoding.ASCII.GetBytes(result);
                    serverPipe.Write(versionBytes, 0, versionBytes.Length);
                    serverPipe.WriteByte(terminatorByte);
                break;
                // Rescans SMBIOS on every request, so the reply reflects the current tables and
                // token status.
                case "getBiosTokenParams":
                    GetSMBiosData();
                    // Builds key=value pairs joined by '&', with booleans as "True"/"False" and
                    // numbers in decimal, for example
                    // "FFPTokenFound=True&FFPTokenStatus=False&...". Only the FFP token entries
                    // are listed, and the WSMT entries are only reflected by the two flags.
                    string tokenParams = "FFPTokenFound=" + FFP_Token_Found.ToString() + separatorChar +
                        "FFPTokenStatus=" + FFP_Token_Status.ToString() + separatorChar +
                        "WSMTTokenFound=" + WSMT_Token_Found.ToString() + separatorChar +
                        "WSMTTokenStatus=" + WSMT_Token_Status.ToString() + separatorChar +
                        "DACommand.Port=" + DACommandPort + separatorChar +
                        "DACommand.Code=" + DACommandCode + separatorChar +
                        "Enable.TokenId=" + Enable_FFP_Token.TokenId + separatorChar +
                        "Enable.Location=" + Enable_FFP_Token.Location + separatorChar +
                        "Enable.Value=" + Enable_FFP_Token.Value + separatorChar +
                        "Disable.TokenId=" + Disable_FFP_Token.TokenId + separatorChar +
                        "Disable.Location=" + Disable_FFP_Token.Location + separatorChar +
                        "Disable.Value=" + Disable_FFP_Token.Value;
                    PrintDebug(tokenParams);
                    byte[] resultBytes = Encoding.ASCII.GetBytes(tokenParams);
                    serverPipe.Write(resultBytes, 0, resultBytes.Length);
                    serverPipe.WriteByte(terminatorByte);
                    break;
                // Applies the recorded enable entry and replies with the status text. Before any
                // scan has set FFP_Token_Found, this sends "TOKEN IS DISABLE" without calling WMI.
                case "enableTokenWMI":                    
                    SetFFPTokenStatus_WMI(Enable_FFP_Token);
                    byte[] enableRes = Encoding.ASCII.GetBytes(newTokenStatus);
                    serverPipe.Write(enableRes, 0, enableRes.Length);
                    serverPipe.WriteByte(terminatorByte);
                    break;
                case "disableTokenWMI":
                    SetFFPTokenStatus_WMI(Disable_FFP_Token);
                    byte[] disableRes = Encoding.ASCII.GetBytes(newTokenStatus);
                    serverPipe.Write(disableRes, 0, disableRes.Length);
                    serverPipe.WriteByte(terminatorByte);
                    break;
                // Unrecognised text is dropped silently.
                default:
                break;
            }
        }

        /// <summary>
        /// Reads the SMBiosData byte array of the first MSSmBios_RawSMBiosTables instance in
        /// root\wmi on this computer. If the query returns nothing, indexing [0] throws, the catch
        /// logs it, and the token fields keep their earlier values because GetSupportedTokens never
        /// runs. Exceptions from the WMI status calls made during the scan are also caught here.
        /// </summary>
        static void GetSMBiosData()
        {

            var scope = new ManagementScope(@"\\" + SystemInformation.ComputerName + @"\root\wmi");
            var query = new SelectQuery("select * from MSSmBios_RawSMBiosTables");
            try
            {
                using (var searcher = new ManagementObjectSearcher(scope, query))
                {
                    //Get the raw SMBIOS tables
                    byte[] bytesArray = (byte[])searcher.Get().Cast<ManagementObject>().Select((obj) =>
                    {
                        return obj["SMBiosData"];
                    }).ToArray()[0];
                    GetSupportedTokens(bytesArray);
                }
            }
            catch (Exception ex)
            {
                PrintDebug("Exception: " + ex);
            }
        }
        /// <summary>
        /// Walks the raw SMBIOS table structure by structure and reads the token entries of each
        /// 0xDA structure. It records the four known tokens, sets the Found flags, and queries
        /// status when both WSMT tokens exist.
        /// </summary>
        static void GetSupportedTokens(byte[] bytes)
        {
            // Clears all earlier results first, so a token missing from this scan is reported as
            // not found.
            WSMT_Token_Found = false;
            Enable_WSMT_Token.TokenId = 0;
            Enable_WSMT_Token.Location = 0;
            Enable_WSMT_Token.Value = 0;
            Disable_WSMT_Token.TokenId = 0;
            Disable_WSMT_Token.Location = 0;
            Disable_WSMT_Token.Value = 0;
            N_WSMT_Tokens = 0;
            FFP_Token_Found = false;
            Enable_FFP_Token.TokenId = 0;
            Enable_FFP_Token.Location = 0;
            Enable_FFP_Token.Value = 0;
            Disable_FFP_Token.TokenId = 0;
            Disable_FFP_Token.Location = 0;
            Disable_FFP_Token.Value = 0;
            N_FFP_Tokens = 0;
            DA_STRUCTURE daStr = new DA_STRUCTURE();
            DA_TOKEN_ENTRY daToken = new DA_TOKEN_ENTRY();
            int tokenSize = Marshal.SizeOf(daToken);
            int structSize = Marshal.SizeOf(daStr);
            int numberOfTokens = 0;
            try
            {
                int currentByte;
                int nextByte;
                int length = bytes.Length;
                bool structureFound = false;
                int structureStart = 0;
                for (int i = 0; i < length; i++)
                {
                    currentByte = bytes[i];

                    try
                    {
                        // At the last index bytes[i + 1] is out of range, and the catch
                        // substitutes 0.
                        nextByte = bytes[i + 1];
                    }
                    catch
                    {
                        nextByte = 0;
                    }
                    // Headers are examined only at structureStart, the computed start of the next
                    // structure. This keeps bytes inside formatted areas or strings from being
                    // taken for type 0xDA.
                    if (structureFound == false && i == structureStart)
                    {
                        //the next structure follows this one's formatted area and its strings, which end with two zero bytes
                        structureStart = i + nextByte;
                        // For example, a header at 0 with length 16 followed by the strings "AB",
                        // then 0, 0 gives structureStart 16. The scan stops at 18, where two zeros
                        // meet, and adding 2 gives 20. With no strings, bytes 16 and 17 are both
                        // zero, giving 18.
                        while (structureStart + 1 < length && (bytes[structureStart] != 0 || bytes[structureStart + 1] != 0))
                            structureStart++;
                        structureStart += 2;
                        if (currentByte == 0xDA) // found a da structure
                        {
                            structureFound = true;
                            PrintDebug("Found DA strucutre with length: " + nextByte);
                            structSize = Marshal.SizeOf(daStr);
                            byte[] daStructureBytes = new byte[structSize];
                            Array.Copy(bytes, i, daStructureBytes, 0, structSize);
                            daStr = FromBytes_DA_STRUCTURE(daStructureBytes);
                            // The entries fill the rest of the formatted area. For example, length
                            // 35 gives (35 − 11) / 6 = 4 tokens, and integer division drops any
                            // partial entry.
                            numberOfTokens = (nextByte - structSize) / tokenSize;
                            PrintDebug("Number of tokens: " + numberOfTokens);
                            // Moves i to the first token entry, which directly follows the 11-byte
                            // header.
                            i = i + structSize;
                        }
                    }
                    if (structureFound)
                    {
                        // Entries are read back to back, and i advances 6 bytes per entry, even
                        // for skipped ones.
                        for (int j = 0; j < numberOfTokens; j++)
                        {
                            byte[] daTokenBytes = new byte[tokenSize];
                            Array.Copy(bytes, i, daTokenBytes, 0, tokenSize);
                            daToken = FromBytes_DA_TOKEN(daTokenBytes);
                            // Entries whose Value is 0xFFFF are skipped and not counted.
                            if (daToken.Value != 0xFFFF) //check if this token is not value unknown
                            {
                                // Only the four known IDs are kept. A repeated ID overwrites the
                                // stored entry and still raises the count, so duplicates push the
                                // count past 2 and leave the matching Found flag false.
                                switch (daToken.TokenId)
                                {
                                    case ENABLE_FFP_TOKEN:
                                        Enable_FFP_Token = daToken;
                                        // The port and code come from whichever DA structure held
                                        // the last FFP token seen.
                                        DACommandCode = daStr.IoCommand;
                                        DACommandPort = daStr.IoAddress;
                                        N_FFP_Tokens++;
                                        PrintDebug("Found FFP Enable token");
                                        break;
                                    case DISABLE_FFP_TOKEN:
                                        Disable_FFP_Token = daToken;
                                        DACommandCode = daStr.IoCommand;
                                        DACommandPort = daStr.IoAddress;
                                        N_FFP_Tokens++;
                                        PrintDebug("Found FFP Disable token");
                                        break;
                                    case ENABLE_WSMT_TOKEN:
                                        Enable_WSMT_Token = daToken;
                                        N_WSMT_Tokens++;
                                        PrintDebug("Found WSMT Enable token");
                                        break;
                                    case DISABLE_WSMT_TOKEN:
                                        Disable_WSMT_Token = daToken;
                                        N_WSMT_Tokens++;
                                        PrintDebug("Found WSMT Disable token");
                                        break;
                                }
                            }
                            i = i + tokenSize;
                        }
                        // Lets header detection resume. The outer loop then steps byte by byte
                        // until i reaches structureStart.
                        structureFound = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // A structure that runs past the end makes Array.Copy throw. Tokens recorded
                // before that point still count toward the checks below.
                PrintDebug("Exception: " + ex);
            }
            //Check if we found all the tokens in this PC
            if (N_FFP_Tokens == 2)
                FFP_Token_Found = true;
            // Requires exactly the enable and disable entries, one each. A single entry, or more
            // than two, leaves the flag false.
            if (N_WSMT_Tokens == 2)
                WSMT_Token_Found = true;

            //Get the token status through the DoBFn WMI method if WSMT tokens are present
            if (WSMT_Token_Found == true) {
                // Status is queried only when both WSMT tokens exist. Otherwise FFP_Token_Status
                // keeps its previous value, which is false until first set.
                GetTokenStatus_WMI();
            }
        }

        /// <summary>
        /// Sends two DoBFn requests, one with ENABLE_WSMT_TOKEN and then one with ENABLE_FFP_TOKEN.
        /// Each request is a zero-filled 32 KiB buffer with the token ID in bytes 4–5 (low byte
        /// first) and 1 in byte 8. The first 36 bytes of each result are read as a command buffer,
        /// and cbRES2 == 1 means the token is set.
        /// </summary>
        static void GetTokenStatus_WMI() {
            PrintDebug("WSMT Tokens found, start to invoke DoBFn method for getting both WSMT and FFP tokens status...");
            byte[] Bytes = new byte[32 * 1024];
            const string nameSpace = "\\\\localhost\\root\\wmi";
            DComSessionOptions options = new DComSessionOptions { Timeout = TimeSpan.FromSeconds(30) };
            var session = CimSession.Create("localhost", options);
            IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances(nameSpace, "BFn");

            //get any instanceName of BFn class, In C# bfn methods can target any instance
            CimInstance cimInstanceOfBFn = enumeratedInstances.First();
            PrintDebug("BFn class instance enumerated with success");

            // 1260 = 0x04EC, so byte 4 is 0xEC and byte 5 is 0x04.
            Bytes[4] = (byte)(ENABLE_WSMT_TOKEN & 0x00FF);
            Bytes[5] = (byte)((ENABLE_WSMT_TOKEN & 0xFF00) >> 8);
            Bytes[8] = 0x01;

            CimInstance BDatCimInstance = new CimInstance("BDat");
            BDatCimInstance.CimInstanceProperties.Add(CimProperty.Create("Bytes", Bytes, CimType.UInt8Array, CimFlags.ReadOnly));

            CimMethodParametersCollection cimMethodParams = new CimMethodParametersCollection { CimMethodParameter.Create("Data", BDatCimInstance, CimType.Instance, CimFlags.In) };
            PrintDebug("BDat class instance for WSMT created with success");

            //data to be returned
            byte[] resultBytes = (byte[])((CimInstance)session.InvokeMethod(nameSpace, cimInstanceOfBFn, "DoBFn", cimMethodParams).OutParameters.First().Value).CimInstanceProperties.FirstOrDefault().Value;

            //the first bytes of the result buffer are read as a command buffer
            byte[] resultBufferBytes = new byte[36];
            
            // The returned array must hold at least 36 bytes, or Array.Copy throws into
            // GetSMBiosData's catch.
            Array.Copy(resultBytes, 0, resultBufferBytes, 0, resultBufferBytes.Length);

           
            // Any cbRES2 other than 1, including 0, is read as false.
            if (FromBytes_CMD_BUFFER(resultBufferBytes).cbRES2 == 1)
                WSMT_Token_Status = true;
            else
				WSMT_Token_Status = false;

            // Reuses the same buffer, overwriting only bytes 4, 5 and 8. 677 = 0x02A5, so byte 4
            // is 0xA5 and byte 5 is 0x02.
            Bytes[4] = (byte)(ENABLE_FFP_TOKEN & 0x00FF);
            Bytes[5] = (byte)((ENABLE_FFP_TOKEN & 0xFF00) >> 8);
            Bytes[8] = 0x01;

            BDatCimInstance = new CimInstance("BDat");
            BDatCimInstance.CimInstanceProperties.Add(CimProperty.Create("Bytes", Bytes, CimType.UInt8Array, CimFlags.ReadOnly));

            cimMethodParams = new CimMethodParametersCollection { CimMethodParameter.Create("Data", BDatCimInstance, CimType.Instance, CimFlags.In) };
            PrintDebug("BDat class instance for FFP created with success");

            //data to be returned
            resultBytes = (byte[])((CimInstance)session.InvokeMethod(nameSpace, cimInstanceOfBFn, "DoBFn", cimMethodParams).OutParameters.First().Value).CimInstanceProperties.FirstOrDefault().Value;
            session.Dispose();

            //the first bytes of the result buffer are read as a command buffer
            resultBufferBytes = new byte[36];

            Array.Copy(resultBytes, 0, resultBufferBytes, 0, resultBufferBytes.Length);


            if (FromBytes_CMD_BUFFER(resultBufferBytes).cbRES2 == 1)
                FFP_Token_Status = true;
            else
                FFP_Token_Status = false;
        }

        /// <summary>
        /// Sends one DoBFn request that applies the given token entry and turns the result into
        /// reply text. It relies on FFP_Token_Found and the token fields set by an earlier
        /// GetSupportedTokens call.
        /// </summary>
        static void SetFFPTokenStatus_WMI(DA_TOKEN_ENTRY Token)
        {
            if (FFP_Token_Found == true)
            {
                PrintDebug("Tokens found, start to invoke DoBFn method for getting BIOS Token Status...");
                string nameSpace = @"\\" + SystemInformation.ComputerName + @"\root\wmi";
                DComSessionOptions options = new DComSessionOptions { Timeout = TimeSpan.FromSeconds(30) };
                var session = CimSession.Create("localhost", options);
                IEnumerable<CimInstance> enumeratedInstances = session.EnumerateInstances(nameSpace, "BFn");

                //get any instanceName of BFn class, In C# bfn methods can target any instance
                CimInstance cimInstanceOfBFn = enumeratedInstances.First();
                PrintDebug("BFn class instance enumerated with success");
                CimInstance BDatCimInstance = new CimInstance("BDat");
                PrintDebug("BDat class instance created with success");

                // Request layout: byte 0 is 1, Location in bytes 4–5 and Value in bytes 8–9 (low
                // byte first), everything else zero. The 33 explicit writes cover offsets 0–32,
                // and the rest of a new byte array is already zero.
                byte[] Bytes = new byte[32 * 1024];
                int byteOffset = 0;
                Bytes[byteOffset++] = 0x01;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = (byte)(Token.Location & 0x00FF);
                Bytes[byteOffset++] = (byte)((Token.Location & 0xFF00) >> 8);
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = (byte)(Token.Value & 0x00FF);
                Bytes[byteOffset++] = (byte)((Token.Value & 0xFF00) >> 8);
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;
                Bytes[byteOffset++] = 0x00;

                BDatCimInstance.CimInstanceProperties.Add(CimProperty.Create("Bytes", Bytes, CimType.UInt8Array, CimFlags.ReadOnly));
                CimMethodParametersCollection cimMethodParams = new CimMethodParametersCollection { CimMethodParameter.Create("Data", BDatCimInstance, CimType.Instance, CimFlags.In) };

                // Unlike the status queries, this uses First(), so an output instance with no
                // properties throws.
                byte[] resultBytes = (byte[])((CimInstance)session.InvokeMethod(nameSpace, cimInstanceOfBFn, "DoBFn", cimMethodParams).OutParameters.First().Value).CimInstanceProperties.First().Value;
                session.Dispose();

                //the first bytes of the result buffer are read as a command buffer
                byte[] resultBufferBytes = new byte[36];
                Array.Copy(resultBytes, 0, resultBufferBytes, 0, resultBufferBytes.Length);
                
                // The reply comes from this call's result. FFP_Token_Status is not updated here,
                // so it changes only after the next "getBiosTokenParams".
                if (FromBytes_CMD_BUFFER(resultBufferBytes).cbRES2 == 1)
                    newTokenStatus = "TOKEN IS ENABLE";
                else
                    newTokenStatus = "TOKEN IS DISABLE";
                PrintDebug(newTokenStatus);
            }
            else
            {
                PrintDebug("Tokens not found, BIOS does not support FFP Token");
                // Without both FFP entries no WMI call is made, and the status is forced to false
                // and reported as disabled.
                FFP_Token_Status = false;
                newTokenStatus = "TOKEN IS DISABLE";
            }
        }

        /// <summary>
        /// Disposes the designer container only when called from Dispose(), not from a finalizer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates the designer container and sets this service's runtime ServiceName.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service1";
        }
    }
}
