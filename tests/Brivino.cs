namespace brivino.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;

    // Runs the built brivino.exe and the evneZo stand-in under mono as separate processes, as a
    // user does.
    public static class Brivino
    {
        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        internal static ProcessStartInfo mono(string exe, string[] args)
        {
            Func<string, string> quote = a => "\"" + a.Replace("\"", "\\\"") + "\"";
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe);
            return new ProcessStartInfo("mono", quote(path) + " " + string.Join(" ", Array.ConvertAll(args, s => quote(s))))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
        }

        // Runs brivino.exe in a new empty working directory, holding dadosCsv as dados.csv when
        // it is given.
        public static Result Run(string dadosCsv, params string[] args)
        {
            var info = mono("brivino.exe", args);
            info.WorkingDirectory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(info.WorkingDirectory);
            if (dadosCsv != null) File.WriteAllText(Path.Combine(info.WorkingDirectory, "dados.csv"), dadosCsv);
            using (var p = Process.Start(info))
            {
                string output = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                return new Result { ExitCode = p.ExitCode, Output = output };
            }
        }
    }

    // The evneZo stand-in on a free loopback port, for credentials Cliente / usuario / segredo.
    public class Stub : IDisposable
    {
        public readonly string Url;
        readonly Process process;

        public Stub()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            process = Process.Start(Brivino.mono("evnezo-stub.exe", new[] { Url, "Cliente", "usuario", "segredo" }));
            // The stand-in prints its first line once it listens.
            process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            process.Kill();
            process.Dispose();
        }
    }
}
