/*
 * Drives the loopback protocol over real sockets through the harness. The tests compare a command
 * and a reply byte for byte with security on and off. They also play a raw TCP client whose
 * challenge answer must be refused, and write hand-made frames in both directions to check that
 * pings are skipped and that a wrong first byte or a closed writer gives null.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using GamingCenter.SDK;
using Xunit;

namespace ACSetup.Tests
{
    public class LoopbackProtocolTests
    {
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task CommandAndReplyArriveEqual(bool enableSecurity)
        {
            using (LoopbackServer server = await LoopbackServer.StartAsync())
            {
                FramingClientSocket client = server.Client(enableSecurity);
                Assert.True(await client.Connect());
                Accepted accepted = await server.Accepted;
                // Options is only true when verification succeeded as well, so this one assert
                // covers the whole handshake.
                Assert.True(accepted.Options);

                BriveriaValueSet detail = new BriveriaValueSet();
                detail.Set("Name", "RLS");
                BriveriaValueSet command = new BriveriaValueSet();
                command.Set("Command", "FeatureSetInstall");
                command.Set("FeatureSet", 3);
                command.Set("ErrorCode", 501L);
                command.Set("Detail", detail);
                // 1536 × 1024 = 1,572,864 zero bytes make this message far longer than the others,
                // so the byte-for-byte comparison covers a long payload.
                command.Set("Log", new byte[1536 * 1024]);
                Assert.True(await client.SendAsync(command.Serialize()));
                Assert.Equal(command.Serialize(), await LoopbackServer.Within(accepted.Socket.ReceiveAsync()));

                BriveriaValueSet reply = new BriveriaValueSet();
                reply.Set("Command", "GetStatus");
                reply.Set("Result", "Installing");
                Assert.True(await accepted.Socket.SendAsync(reply.Serialize()));
                Assert.Equal(reply.Serialize(), await LoopbackServer.Within(client.ReceiveAsync()));
            }
        }

        [Fact]
        public async Task WrongChallengeAnswerIsRefused()
        {
            using (LoopbackServer server = await LoopbackServer.StartAsync())
            using (TcpClient raw = new TcpClient())
            {
                // ReadExactly blocks synchronously, so this timeout keeps a silent server from
                // hanging the test.
                raw.ReceiveTimeout = 20000;
                await raw.ConnectAsync(IPAddress.Loopback, server.Port);
                NetworkStream stream = raw.GetStream();
                stream.Write(new byte[] { 0x03, 0x05, 0xC2, 0x23, 0xA8, 0xAA });
                byte[] header = new byte[6];
                stream.ReadExactly(header);
                // Bytes 4 and 5 of the header give, as a short, the length of the body that
                // follows; the body is read and discarded.
                stream.ReadExactly(new byte[BitConverter.ToInt16(header, 4)]);

                byte[] answer = new byte[6 + 64];
                // The answer echoes byte 1 of the server's header, gives its total length 6 + 64 =
                // 70 in bytes 2 and 3, gives the body length 64 in bytes 4 and 5, and leaves the
                // body zero.
                answer[0] = 0x02;
                answer[1] = header[1];
                BitConverter.GetBytes((short)answer.Length).CopyTo(answer, 2);
                BitConverter.GetBytes((short)64).CopyTo(answer, 4);
                stream.Write(answer);
                stream.ReadExactly(header);

                Assert.Equal(0x04, header[0]);
                Assert.False((await server.Accepted).Verified);
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task ReceiveSkipsPingsAndGivesNullForWrongSignatureOrClosedPeer(bool towardsServer)
        {
            using (LoopbackServer server = await LoopbackServer.StartAsync())
            {
                FramingClientSocket client = server.Client(false);
                Assert.True(await client.Connect());
                Accepted accepted = await server.Accepted;
                Func<byte[], Task> write = towardsServer ? (Func<byte[], Task>)client.WriteFrameAsync : accepted.Socket.WriteFrameAsync;
                Func<Task<byte[]>> receive = towardsServer ? (Func<Task<byte[]>>)accepted.Socket.ReceiveAsync : client.ReceiveAsync;
                Action closeWriter = towardsServer ? (Action)client.Close : accepted.Socket.Close;

                // This frame, with a zero length in bytes 4 to 7, must be skipped; the next one
                // carries length 3 there, so receive must yield just 7, 8, 9.
                await write(new byte[] { 250, 1, 172, 0, 0, 0, 0, 0 });
                await write(new byte[] { 250, 1, 0, 0, 3, 0, 0, 0, 7, 8, 9 });
                Assert.Equal(new byte[] { 7, 8, 9 }, await LoopbackServer.Within(receive()));

                // Only the first byte differs from the frame before, 251 instead of 250, and that
                // alone makes receive give null.
                await write(new byte[] { 251, 1, 0, 0, 0, 0, 0, 0 });
                Assert.Null(await LoopbackServer.Within(receive()));

                // Closing the writing side ends the stream, and receive must then give null
                // instead of throwing.
                closeWriter();
                Assert.Null(await LoopbackServer.Within(receive()));
            }
        }
    }
}
