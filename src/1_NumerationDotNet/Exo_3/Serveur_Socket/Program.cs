using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Serveur_Socket
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = 5000; // The port where the server listen
            string outputDirectory = "ReceivedFiles"; // The directory where the file is saved

            // The directory is created if it does not exist yet
            if (!Directory.Exists(outputDirectory))
            {
                // The path is relative, so the directory is created under the current working
                // directory.
                Directory.CreateDirectory(outputDirectory);
            }

            // Start the server
            StartServer(port, outputDirectory);
        }

        /// <summary>
        /// Method that start the server and processes client connections
        /// </summary>
        /// <param name="port">The port where the server is listening</param>
        /// <param name="outputDirectory">The directory where the file are saved</param>
        public static void StartServer(int port, string outputDirectory)
        {
            // Listens on all network interfaces.
            TcpListener listener = new TcpListener(IPAddress.Any, port);
            listener.Start();
            Log($"Server listenning on port {port}...");

            while (true)
            {
                // Clients are served one at a time. The connection is disposed after each request,
                // so every request needs a new connection.
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    Log("Client connected.");

                    // The try covers only HandleClient, so one failing client is logged and the
                    // loop keeps accepting.
                    try
                    {
                        HandleClient(client, outputDirectory);
                    }
                    catch (Exception ex)
                    {
                        Log("Error : " + ex.Message);
                    }
                }
            }
        }

        /// <summary>
        /// Handles the logic for each client connection based on the operation mode received
        /// </summary>
        /// <param name="client">The TCP client connected</param>
        /// <param name="outputDirectory">The output directory for saving files</param>
        static void HandleClient(TcpClient client, string outputDirectory)
        {
            using (NetworkStream netStream = client.GetStream())
            {
                // Read the operation mode (1 = UPLOAD, 2 = DOWNLOAD, 3 = DELETE, 4 = DISK SPACE)
                byte[] modeBuffer = new byte[1];
                // A single Read of one byte. If the client closes at once, Read returns 0, the
                // buffer stays 0, no mode matches, and the connection is simply closed.
                netStream.Read(modeBuffer, 0, 1);
                int mode = modeBuffer[0];

                if (mode == 1) // --- MODE UPLOAD
                {
                    HandleUpload(netStream, outputDirectory);
                }
                else if (mode == 2) // --- MODE DOWNLOAD
                {
                    HandleDownload(netStream, outputDirectory);
                }
                else if (mode == 3) // --- MODE DELETE
                {
                    HandleDelete(netStream, outputDirectory);
                }
                else if (mode == 4) // --- MODE DISK SPACE
                {
                    HandleDiskSpace(netStream, outputDirectory);
                }
            }
        }

        /// <summary>
        /// Handles the UPLOAD operation mode
        /// </summary>
        /// <param name="netStream">The network stream of the client</param>
        /// <param name="outputDirectory">The directory where the file is saved</param>
        static void HandleUpload(NetworkStream netStream, string outputDirectory)
        {
            Log("UPLOAD Mode detected.");

            // Read the filename length
            byte[] filenameLengthBytes = new byte[4];
            ReadExact(netStream, filenameLengthBytes, 4);
            // BitConverter reads the four bytes in this machine's byte order. The client must send
            // the length the same way. A negative value makes the array allocation below throw,
            // and the exception is logged by StartServer.
            int filenameLength = BitConverter.ToInt32(filenameLengthBytes, 0);
            Log($"Filename Length : {filenameLength}");

            // Read the filename
            byte[] filenameBytes = new byte[filenameLength];
            ReadExact(netStream, filenameBytes, filenameLength);
            string filename = Encoding.UTF8.GetString(filenameBytes);
            Log("Filename received : " + filename);

            // Read the IV
            byte[] iv = new byte[16];
            ReadExact(netStream, iv, 16);
            Log("IV received (HEX) : " + BitConverter.ToString(iv));

            // Saving the file with the IV in the filename
            string ivHexString = BitConverter.ToString(iv);
            // The stored name is the last path segment plus "_" plus the IV as 47 characters of
            // dashed hex. For example, "docs/report.txt" with IV 00..0F is saved as
            // "report.txt_00-01-02-…-0F". Download and delete rely on this format to find the file
            // and recover the IV.
            string filePath = Path.Combine(outputDirectory, $"{Path.GetFileName(filename)}_{ivHexString}");

            // Read and save the encrypted file
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                byte[] buffer = new byte[81920];
                int bytesRead;
                // The upload carries no length field, so the file ends only when the client closes
                // its sending side and Read returns 0. A client that keeps the connection open
                // without closing that side leaves this loop waiting.
                while ((bytesRead = netStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    fileStream.Write(buffer, 0, bytesRead);
                }

                Log("Encrypted file received and saved : " + filePath);
            }
        }

        /// <summary>
        /// Handles the DOWNLOAD operation mode
        /// </summary>
        /// <param name="netStream">The network stream of the client</param>
        /// <param name="outputDirectory">The directory where the file is saved</param>
        static void HandleDownload(NetworkStream netStream, string outputDirectory)
        {
            Log("DOWNLOAD mode detected.");

            // Read the filename length
            byte[] filenameLengthBytes = new byte[4];
            ReadExact(netStream, filenameLengthBytes, 4);
            int filenameLength = BitConverter.ToInt32(filenameLengthBytes, 0);

            // Read the filename to download
            byte[] filenameBytes = new byte[filenameLength];
            ReadExact(netStream, filenameBytes, filenameLength);
            string requestedFilename = Encoding.UTF8.GetString(filenameBytes);
            Log("Download request for the file named : " + requestedFilename);

            // Look for the file in the directory
            string[] files = Directory.GetFiles(outputDirectory);
            string? filePath = null;
            string ivHex = string.Empty;

            foreach (var file in files)
            {
                // The whole saved name must equal the requested name plus "_" plus the text after
                // its last underscore. Because the IV hex never contains '_', "a_b.txt_00-01-…"
                // matches a request for "a_b.txt". If several uploads share a name, the first
                // entry returned by GetFiles is used.
                if (Path.GetFileName(file) == $"{requestedFilename}_{Path.GetFileName(file).Split('_').Last()}")
                {
                    filePath = file;

                    // Extract the IV from the saved filename (format : filename_ivHex)
                    string savedFilename = Path.GetFileName(file);
                    int ivSeparatorIndex = savedFilename.LastIndexOf('_');
                    if (ivSeparatorIndex > 0)
                    {
                        // The IV is the part after the last underscore, which is the dashed hex
                        // written by HandleUpload.
                        ivHex = savedFilename.Substring(ivSeparatorIndex + 1);
                    }

                    break;
                }
            }

            // This check runs again because the file may have been removed between the directory
            // listing and now.
            if (filePath == null || !File.Exists(filePath))
            {
                Log("File not found : " + requestedFilename);
                // Send an error back
                byte[] errorMsg = Encoding.UTF8.GetBytes("ERROR: File not found");
                byte[] errorMsgSize = BitConverter.GetBytes(errorMsg.Length);
                netStream.Write(errorMsgSize, 0, 4);
                netStream.Write(errorMsg, 0, errorMsg.Length);
                netStream.Flush();
                return;
            }

            Log("Sending file : " + filePath);

            // Send back the filename of the file on the server
            string outputFilename = Path.GetFileName(filePath);
            byte[] outputFilenameBytes = Encoding.UTF8.GetBytes(outputFilename);
            byte[] outputFilenameLength = BitConverter.GetBytes(outputFilenameBytes.Length);

            netStream.Write(outputFilenameLength, 0, 4);
            netStream.Write(outputFilenameBytes, 0, outputFilenameBytes.Length);

            // Send back the IV (converted from hex to bytes)
            byte[] ivBytes = ivHex.Split('-').Select(b => Convert.ToByte(b, 16)).ToArray();
            netStream.Write(ivBytes, 0, 16);

            // Send back the file size
            FileInfo fileInfo = new FileInfo(filePath);
            // The content length is sent as an 8-byte long so the client knows where the file
            // ends. The upload direction has no such field.
            byte[] fileSizeBytes = BitConverter.GetBytes(fileInfo.Length);
            netStream.Write(fileSizeBytes, 0, 8);
            netStream.Flush();

            // Send back the encrypted file content
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                byte[] buffer = new byte[81920];
                int bytesRead;

                while ((bytesRead = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    netStream.Write(buffer, 0, bytesRead);
                }

                netStream.Flush();
                Log("File sent with success.");
            }
        }

        /// <summary>
        /// Handles the DELETE operation mode
        /// </summary>
        /// <param name="netStream">The network stream of the client</param>
        /// <param name="outputDirectory">The directory where the file is saved</param>
        static void HandleDelete(NetworkStream netStream, string outputDirectory)
        {
            Log("DELETE mode detected.");

            // Read the filename length
            byte[] filenameLengthBytes = new byte[4];
            ReadExact(netStream, filenameLengthBytes, 4);
            int filenameLength = BitConverter.ToInt32(filenameLengthBytes, 0);

            // Read the filename to delete
            byte[] filenameBytes = new byte[filenameLength];
            ReadExact(netStream, filenameBytes, filenameLength);
            string requestedFilename = Encoding.UTF8.GetString(filenameBytes);
            Log("Deletion request for the file named : " + requestedFilename);

            // Look for the file in the directory
            string[] files = Directory.GetFiles(outputDirectory);
            string? filePath = null;

            foreach (var file in files)
            {
                if (Path.GetFileName(file) == $"{requestedFilename}_{Path.GetFileName(file).Split('_').Last()}")
                {
                    filePath = file;
                    break;
                }
            }

            if (filePath == null || !File.Exists(filePath))
            {
                Log("File not found : " + requestedFilename);
                // Send an error back
                byte[] errorMsg = Encoding.UTF8.GetBytes("ERROR: File not found");
                byte[] errorMsgSize = BitConverter.GetBytes(errorMsg.Length);
                netStream.Write(errorMsgSize, 0, 4);
                netStream.Write(errorMsg, 0, errorMsg.Length);
                netStream.Flush();
                return;
            }

            try
            {
                // The success reply is sent only after the delete returns. Any exception becomes
                // an "ERROR:" reply carrying the exception message.
                File.Delete(filePath);
                Log("File deleted : " + filePath);

                // Send a success response
                byte[] successMsg = Encoding.UTF8.GetBytes("SUCCESS: File deleted");
                byte[] successMsgSize = BitConverter.GetBytes(successMsg.Length);
                netStream.Write(successMsgSize, 0, 4);
                netStream.Write(successMsg, 0, successMsg.Length);
                netStream.Flush();
            }
            catch (Exception ex)
            {
                Log("Error during deletion : " + ex.Message);
                // Send an error back
                byte[] errorMsg = Encoding.UTF8.GetBytes("ERROR: " + ex.Message);
                byte[] errorMsgSize = BitConverter.GetBytes(errorMsg.Length);
                netStream.Write(errorMsgSize, 0, 4);
                netStream.Write(errorMsg, 0, errorMsg.Length);
                netStream.Flush();
            }
        }

        /// <summary>
        /// Handles the DISK SPACE operation mode
        /// </summary>
        /// <param name="netStream">The network stream of the client</param>
        /// <param name="outputDirectory">The directory to check disk space for</param>
        static void HandleDiskSpace(NetworkStream netStream, string outputDirectory)
        {
            Log("DISK SPACE mode detected.");

            try
            {
                // Get the drive info for the output directory
                DriveInfo driveInfo = new DriveInfo(GetRootPath(outputDirectory));
                long availableFreeSpace = driveInfo.AvailableFreeSpace;

                // Send back the available free space in bytes
                string spaceInfo = availableFreeSpace.ToString();
                byte[] spaceInfoBytes = Encoding.UTF8.GetBytes(spaceInfo);
                byte[] spaceInfoLength = BitConverter.GetBytes(spaceInfoBytes.Length);

                Log("Sending disk space info: " + spaceInfo);

                netStream.Write(spaceInfoLength, 0, 4);
                netStream.Write(spaceInfoBytes, 0, spaceInfoBytes.Length);
                netStream.Flush();
            }
            catch (Exception ex)
            {
                Log("Error retrieving disk space : " + ex.Message);
                // Send an error back
                byte[] errorMsg = Encoding.UTF8.GetBytes("ERROR: " + ex.Message);
                byte[] errorMsgSize = BitConverter.GetBytes(errorMsg.Length);
                netStream.Write(errorMsgSize, 0, 4);
                netStream.Write(errorMsg, 0, errorMsg.Length);
                netStream.Flush();
            }
        }

        /// <summary>
        /// Gets the root path of the drive for a given path (works on both Linux and Windows)
        /// </summary>
        /// <param name="path">The path to check</param>
        /// <returns>The root path of the drive</returns>
        static string GetRootPath(string path)
        {
            // On Linux the root filesystem is always reported, even if the output directory is on
            // another mount.
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // On Windows, use the drive letter (e.g., "C:\")
                return Path.GetPathRoot(Path.GetFullPath(path)) ?? "C:\\";
            }
            else if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Linux))
            {
                // On Linux, use the root directory
                return "/";
            }

            // Fallback for other platforms
            return Path.GetPathRoot(Path.GetFullPath(path)) ?? "/";
        }

        /// <summary>
        /// Method to log messages to the console and to a log file
        /// </summary>
        /// <param name="message">The message to log</param>
        static void Log(string message)
        {
            DateTime now = DateTime.Now;
            // One log file per month, named log-yyyy-MM.txt and created in the current working
            // directory. Each line carries only the day and time, since the file name holds the
            // month.
            string logFileName = $"log-{now:yyyy-MM}.txt";
            string logMessage = $"{now:dd - HH:mm:ss} - {message}";

            try
            {
                // A failure to write the log file is reported on the console and never stops the
                // caller. The message is still printed below.
                File.AppendAllText(logFileName, logMessage + Environment.NewLine);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error writing to log file: " + ex.Message);
            }

            Console.WriteLine(logMessage);
        }

        /// <summary>
        /// Auxiliary method to read exactly the specified number of bytes from the network stream
        /// </summary>
        /// <param name="netStream">The network stream of the client</param>
        /// <param name="buffer">The buffer to store the read bytes</param>
        /// <param name="count">The number of bytes to read</param>
        static void ReadExact(NetworkStream netStream, byte[] buffer, int count)
        {
            int read = 0;
            // NetworkStream.Read may return fewer bytes than requested, so it is called until
            // count bytes arrive. A count of 0 returns immediately.
            while (read < count)
            {
                int bytesRead = netStream.Read(buffer, read, count - read);
                // Zero bytes means the peer closed the connection. The exception ends this
                // client's handling and is caught in StartServer.
                if (bytesRead == 0)
                {
                    throw new EndOfStreamException($"The connection was closed before reading {count} bytes.");
                }
                read += bytesRead;
            }
        }
    }
}
