using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace FenlaLor.Tests
{
    // Starts the service once for the whole run, as the service manager does, and stops it at the end.
    public class ServiceFixture : IDisposable
    {
        private class StartedService : FenlaLor
        {
            /// <summary>
            /// Calling OnStart from the constructor means that creating the fixture starts the
            /// service, with no arguments.
            /// </summary>
            public StartedService() { OnStart(new string[0]); }
            public void CallOnStop() { OnStop(); }
        }

        private readonly StartedService service = new StartedService();

        /// <summary>
        /// xUnit disposes the fixture after the last test of the class, which stops the service.
        /// </summary>
        public void Dispose() { service.CallOnStop(); }
    }

    public class PipeTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Climbs four directories from the test output folder, such as
        /// tests/bin/Debug/&lt;framework&gt;/, to reach the folder that holds stubs.
        /// </summary>
        private static readonly string SampleTable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/smbios.bin");

        // Sends each command, ending in '$', on one connection, and reads one reply, up to '$', for each.
        // Under Mono a client may reach the pipe that the service is closing after the last client; that
        // connection is reset before any reply, and the client tries again, as on Windows it would wait.
        private static string[] Send(string table, params string[] commands)
        {
            // The variable is set before connecting, and SmBios.Tables reads the file again on
            // every call.
            Environment.SetEnvironmentVariable("SMBIOS_TABLES", table);
            // Only an IOException on attempts 1 and 2 reconnects, so there are at most three
            // connections. A third failure propagates as the AggregateException.
            for (int attempt = 1; ; attempt++)
            {
                using (var pipe = new NamedPipeClientStream(".", "BrariTixWmi_1.0.9.0_Pipe", PipeDirection.InOut))
                {
                    pipe.Connect(10000);
                    // The replies are gathered on a task so that the wait below can time out.
                    // ToArray sends the commands in order on the same pipe.
                    var replies = Task.Run(() => commands.Select(command => Exchange(pipe, command)).ToArray());
                    try
                    {
                        if (replies.Wait(10000))
                            return replies.Result;
                    }
                    catch (AggregateException ex) when (ex.InnerException is IOException && attempt < 3)
                    {
                        // Leaving the using block here disposes the reset pipe before the next
                        // attempt connects.
                        continue;
                    }
                    // Reached when Wait returns false, after 10 seconds without all replies.
                    throw new TimeoutException("No reply to " + string.Join(", ", commands));
                }
            }
        }

        private static string Exchange(Stream pipe, string command)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(command + "$");
            pipe.Write(bytes, 0, bytes.Length);
            var reply = new StringBuilder();
            int b;
            do
            {
                // Reading stops at '$' or at end of stream (-1), so a closed pipe ends the loop.
                b = pipe.ReadByte();
                reply.Append((char)b);
            } while (b != '$' && b != -1);
            return reply.ToString();
        }

        // A table with a BIOS structure, whose one string holds the byte 0xDA, and, where tokens (id, location, value each)
        // are given, a DA structure holding them.
        private static string Table(params ushort[] tokens)
        {
            // FindToken reads this BIOS structure's length 4, then steps from offset 4 to the
            // double zero at offset 6 and goes on at offset 8, so the 0xDA at offset 4 is never
            // taken as a type.
            var bytes = new List<byte> { 0, 4, 0, 0, 0xDA, 0x40, 0, 0 };
            if (tokens.Length > 0)
            {
                // The length counts 2 bytes per word. For two tokens (six words) it is 23, and the
                // tokens start at offsets 11 and 17 of the structure.
                bytes.AddRange(new byte[] { 0xDA, (byte)(11 + tokens.Length * 2), 1, 0, 0xB2, 0, 1, 1, 0, 0, 0 });
                foreach (ushort word in tokens)
                    bytes.AddRange(BitConverter.GetBytes(word));
                // Two zeros end the DA structure, which has no strings.
                bytes.AddRange(new byte[] { 0, 0 });
            }
            // A type 127 structure ends the table, and FindToken stops there.
            bytes.AddRange(new byte[] { 127, 4, 2, 0, 0, 0 });
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, bytes.ToArray());
            return path;
        }

        [Fact]
        public void VersionIsTheAssemblyVersion()
        {
            Assert.Equal(new[] { "Ver:1.0.9.0$" }, Send(SampleTable, "getWMIServiceVersion"));
        }

        [Fact]
        public void BiosTokenParamsComeFromTheSampleTable()
        {
            // Tokens 677 and 678 share location 65 with values 1 and 0.
            Assert.Equal(new[] { "FFPTokenFound=True&FFPTokenStatus=False&WSMTTokenFound=True&WSMTTokenStatus=False&DACommand.Port=178&DACommand.Code=1&" +
                "Enable.TokenId=677&Enable.Location=65&Enable.Value=1&Disable.TokenId=678&Disable.Location=65&Disable.Value=0$" },
                Send(SampleTable, "getBiosTokenParams"));
        }

        [Fact]
        public void EnableAndDisableSetTheFFPTokenStatus()
        {
            // The five commands share one connection. The first reply is not checked.
            string[] replies = Send(SampleTable, "getBiosTokenParams", "enableTokenWMI", "getBiosTokenParams", "disableTokenWMI", "getBiosTokenParams");
            Assert.Equal("TOKEN IS ENABLE$", replies[1]);
            Assert.StartsWith("FFPTokenFound=True&FFPTokenStatus=True&", replies[2]);
            Assert.Equal("TOKEN IS DISABLE$", replies[3]);
            Assert.StartsWith("FFPTokenFound=True&FFPTokenStatus=False&", replies[4]);
        }

        [Fact]
        public void OnlyTokensOfKnownValueInADAStructureAreFound()
        {
            string noDAStructure = Send(Table(), "getBiosTokenParams")[0];
            Assert.StartsWith("FFPTokenFound=False&", noDAStructure);
            Assert.Contains("&WSMTTokenFound=False&", noDAStructure);
            // The DA structure is found past the 0xDA byte in the BIOS structure's string.
            string unknownEnableValue = Send(Table(677, 65, 0xFFFF, 678, 65, 0, 1260, 66, 1, 1261, 66, 0), "getBiosTokenParams")[0];
            Assert.StartsWith("FFPTokenFound=False&", unknownEnableValue);
            Assert.Contains("&WSMTTokenFound=True&", unknownEnableValue);
        }

        [Fact]
        public void EnableWithoutFFPTokensAnswersDisabledAndTheServiceGoesOn()
        {
            // Skip(1) drops the getBiosTokenParams reply for the table without a DA structure.
            Assert.Equal(new[] { "TOKEN IS DISABLE$", "Ver:1.0.9.0$" }, Send(Table(), "getBiosTokenParams", "enableTokenWMI", "getWMIServiceVersion").Skip(1));
        }

        [Fact]
        public void AnUnknownCommandGetsNoReplyAndTheNextIsAnswered()
        {
            // Exchange appends '$', so one write carries two commands but only one reply is read.
            // It must be the version.
            Assert.Equal(new[] { "Ver:1.0.9.0$" }, Send(SampleTable, "getTokenWMI$getWMIServiceVersion"));
        }

        [Fact]
        public void ASecondClientIsAnsweredAfterTheFirstCloses()
        {
            Send(SampleTable, "getWMIServiceVersion");
            Assert.Equal(new[] { "Ver:1.0.9.0$" }, Send(SampleTable, "getWMIServiceVersion"));
            // This client connects directly and disposes the pipe without reading, so the service
            // loses its client in mid-reply. The final Send checks that it still answers.
            using (var pipe = new NamedPipeClientStream(".", "BrariTixWmi_1.0.9.0_Pipe", PipeDirection.InOut))
            {
                pipe.Connect(10000);
                byte[] command = Encoding.ASCII.GetBytes("getBiosTokenParams$");
                pipe.Write(command, 0, command.Length); // and closes before the reply
            }
            Assert.Equal(new[] { "Ver:1.0.9.0$" }, Send(SampleTable, "getWMIServiceVersion"));
        }
    }
}
