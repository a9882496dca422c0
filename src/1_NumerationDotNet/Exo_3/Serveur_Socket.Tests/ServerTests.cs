using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Serveur_Socket.Tests
{
    /// <summary>
    /// Talks to the real server over loopback, one connection per request, as a client would
    /// </summary>
    public class ServerTests
    {
        /// <summary>
        /// Folder must stay declared above Port, because static fields initialize in textual order
        /// and StartServer reads Folder.
        /// </summary>
        static readonly string Folder = Directory.CreateTempSubdirectory("Serveur_Socket").FullName;
        static readonly int Port = StartServer();

        /// <summary>
        /// Starts Program.StartServer on a free port in a background thread and waits until it accepts
        /// </summary>
        /// <returns>The port where the server is listening</returns>
        static int StartServer()
        {
            // Binding to port 0 lets the OS choose a free port; the probe is stopped so the server
            // can bind that same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            string folder = Folder;
            new Thread(() => Program.StartServer(port, folder)) { IsBackground = true }.Start();

            // The server starts asynchronously, so connect attempts are retried every 100 ms. Once
            // attempt reaches 50 (about 5 s), the filter fails and the SocketException propagates.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", port))
                    {
                        return port;
                    }
                }
                catch (SocketException) when (attempt < 50)
                {
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>
        /// Sends one request and returns everything the server answers until it closes the connection
        /// </summary>
        /// <param name="mode">The operation mode byte</param>
        /// <param name="filename">The filename sent with its Int32 length, or null for none</param>
        /// <param name="tail">The bytes sent after the filename (IV and content for an upload)</param>
        /// <returns>The bytes of the answer</returns>
        static byte[] Request(byte mode, string? filename = null, byte[]? tail = null)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", Port))
            using (NetworkStream netStream = client.GetStream())
            using (MemoryStream request = new MemoryStream())
            using (MemoryStream answer = new MemoryStream())
            {
                // Bounds each read so CopyTo fails after 10 s instead of hanging if the server
                // never closes.
                client.ReceiveTimeout = 10000;
                request.WriteByte(mode);
                if (filename != null)
                {
                    byte[] filenameBytes = Encoding.UTF8.GetBytes(filename);
                    // The length is the UTF-8 byte count, not the character count, written as a
                    // 4-byte Int32 in machine byte order.
                    request.Write(BitConverter.GetBytes(filenameBytes.Length));
                    request.Write(filenameBytes);
                }
                request.Write(tail ?? Array.Empty<byte>());
                netStream.Write(request.ToArray());
                // Closing the send side marks the end of the request, and the answer is then read
                // until the server closes.
                client.Client.Shutdown(SocketShutdown.Send);

                netStream.CopyTo(answer);
                return answer.ToArray();
            }
        }

        /// <summary>
        /// Reads an answer made of an Int32 length and a UTF-8 text
        /// </summary>
        /// <param name="answer">The bytes of the answer</param>
        /// <returns>The text of the answer</returns>
        static string Text(byte[] answer)
        {
            // The 4-byte prefix must equal the remaining length; for example, "SUCCESS: File
            // deleted" gives 21 followed by 21 bytes.
            Assert.Equal(answer.Length - 4, BitConverter.ToInt32(answer, 0));
            return Encoding.UTF8.GetString(answer, 4, answer.Length - 4);
        }

        /// <summary>
        /// Uploads a file with its IV and returns the path where the server must save it
        /// </summary>
        /// <param name="filename">The filename</param>
        /// <param name="iv">The 16-byte IV</param>
        /// <param name="content">The encrypted content</param>
        /// <returns>The expected saved path</returns>
        static string Upload(string filename, byte[] iv, byte[] content)
        {
            Assert.Empty(Request(1, filename, iv.Concat(content).ToArray()));
            // The IV is appended as dash-separated hex, for example "photo.png_01-02-...-10".
            return Path.Combine(Folder, filename + "_" + BitConverter.ToString(iv));
        }

        [Fact]
        public void UploadSavesTheFileUnderItsNameAndIvAndLogsIt()
        {
            byte[] iv = Enumerable.Range(0xA0, 16).Select(b => (byte)b).ToArray();
            // 200000 bytes forces the content across many socket reads; (byte)b wraps every 256.
            byte[] content = Enumerable.Range(0, 200000).Select(b => (byte)b).ToArray();
            string filename = $"report-{Guid.NewGuid():N}.txt";

            string savedPath = Upload(filename, iv, content);

            Assert.Equal(content, File.ReadAllBytes(savedPath));
            string log = File.ReadAllText($"log-{DateTime.Now:yyyy-MM}.txt");
            Assert.Contains("Filename received : " + filename, log);
            Assert.Contains("Encrypted file received and saved : " + savedPath, log);

            // A client that sends the full local path of its file still saves it inside the folder
            string localPath = Path.Combine(Path.GetTempPath(), $"scan-{Guid.NewGuid():N}.pdf");
            Assert.Empty(Request(1, localPath, iv.Concat(content).ToArray()));
            Assert.True(File.Exists(Path.Combine(Folder, Path.GetFileName(localPath) + "_" + BitConverter.ToString(iv))));
            Assert.False(File.Exists(localPath + "_" + BitConverter.ToString(iv)));
        }

        [Fact]
        public void DownloadSendsNameIvSizeAndContentOrNotFound()
        {
            byte[] iv = Enumerable.Range(1, 16).Select(b => (byte)b).ToArray();
            byte[] content = Encoding.UTF8.GetBytes("encrypted photo bytes");
            string savedName = Path.GetFileName(Upload("photo.png", iv, content));

            byte[] answer = Request(2, "photo.png");

            int nameLength = BitConverter.ToInt32(answer, 0);
            Assert.Equal(savedName, Encoding.UTF8.GetString(answer, 4, nameLength));
            // The IV follows the name, then an Int64 size at 20 + nameLength, then content at 28 +
            // nameLength.
            Assert.Equal(iv, answer.Skip(4 + nameLength).Take(16));
            Assert.Equal(content.Length, BitConverter.ToInt64(answer, 20 + nameLength));
            Assert.Equal(content, answer.Skip(28 + nameLength));

            // The name must match the uploaded name exactly, so a prefix finds nothing.
            Assert.Equal("ERROR: File not found", Text(Request(2, "photo")));
        }

        [Fact]
        public void DeleteRemovesOnlyTheNamedFile()
        {
            string savedPath = Upload("notes.txt", new byte[16], Encoding.UTF8.GetBytes("notes"));

            Assert.Equal("ERROR: File not found", Text(Request(3, "notes")));
            Assert.True(File.Exists(savedPath));
            Assert.Equal("SUCCESS: File deleted", Text(Request(3, "notes.txt")));
            Assert.False(File.Exists(savedPath));
        }

        [Fact]
        public void DiskSpaceAnswersAPositiveNumberOfBytes()
        {
            Assert.True(long.Parse(Text(Request(4))) > 0);
        }
    }
}
