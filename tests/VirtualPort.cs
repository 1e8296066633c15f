using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Evtebex.CardReader.Tests
{
    /// <summary>
    /// A virtual serial port pair made with socat: the code under test opens Path, and the test
    /// writes and reads raw bytes at the other end. Dispose ends socat and removes both ports.
    /// </summary>
    internal sealed class VirtualPort : IDisposable
    {
        private readonly Process socat;
        private readonly FileStream peer;
        private readonly string path;
        private readonly string peerPath;

        public VirtualPort(string path)
        {
            this.path = path;
            peerPath = path + ".peer";
            socat = Process.Start(new ProcessStartInfo("socat", $"pty,raw,echo=0,link={path} pty,raw,echo=0,link={peerPath}"));
            var deadline = DateTime.UtcNow.AddSeconds(5);
            while (!File.Exists(path) || !File.Exists(peerPath))
            {
                Assert.True(DateTime.UtcNow < deadline, "socat made no ports");
                Thread.Sleep(20);
            }
            peer = new FileStream(peerPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        /// <summary>
        /// A fresh path in the temp folder where no port exists yet.
        /// </summary>
        public static string NewPath()
        {
            return System.IO.Path.Combine(System.IO.Path.GetTempPath(), "cardreader-" + Guid.NewGuid().ToString("N"));
        }

        public void Write(params byte[] data)
        {
            peer.Write(data, 0, data.Length);
            peer.Flush();
        }

        /// <summary>
        /// Reads exactly count bytes, failing the test after 5 seconds.
        /// </summary>
        public byte[] Read(int count)
        {
            var buffer = new byte[count];
            var read = Task.Run(() =>
            {
                for (var done = 0; done < count;)
                {
                    done += peer.Read(buffer, done, count - done);
                }
            });
            Assert.True(read.Wait(TimeSpan.FromSeconds(5)), "no data arrived at the port's other end");
            return buffer;
        }

        public void Dispose()
        {
            if (!socat.HasExited)
            {
                socat.Kill();
            }
            socat.WaitForExit(5000);
            socat.Dispose();
            peer.Dispose();
            // Killed socat leaves its links behind.
            File.Delete(path);
            File.Delete(peerPath);
        }
    }
}
