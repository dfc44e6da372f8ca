/*
 * Locates the repository, makes the test certificates once into a shared temporary folder, and
 * starts external programs with redirected streams from the test output folder. Static fields
 * initialise in textual order, so RepoRoot and ProgramDir are set before MakeCertificates, which
 * uses both. Run feeds standard input, collects standard output and standard error, and waits;
 * RunProgram and ProgramArguments put Solvodex.exe in front of the given arguments for mono.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Xunit;

namespace Solvodex.Tests
{
    /// <summary>
    /// Test certificates (made once by stubs/make-certs.sh) and runs of programs as a user runs them.
    /// </summary>
    public static class TestHost
    {
        public static readonly string RepoRoot = FindRepoRoot();
        public static readonly string ProgramDir = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string CertDir = MakeCertificates();

        public static X509Certificate2 Company
        {
            // Each read loads a new certificate, with its private key, from the pfx.
            get { return new X509Certificate2(Path.Combine(CertDir, "firma.pfx"), "heslo"); }
        }

        private static string FindRepoRoot()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "Solvodex.slnx"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        private static string MakeCertificates()
        {
            string dir = Path.Combine(Path.GetTempPath(), "solvodex-test-certs");
            // The presence of firma.b64 is taken to mean the script already ran; vrep.cer is
            // copied into ProgramDir on every start because query rows name it without a folder.
            if (!File.Exists(Path.Combine(dir, "firma.b64")))
                Assert.Equal(0, Run("bash", new[] { Path.Combine(RepoRoot, "stubs", "make-certs.sh"), dir }).ExitCode);
            File.Copy(Path.Combine(dir, "vrep.cer"), Path.Combine(ProgramDir, "vrep.cer"), true);
            return dir;
        }

        public class Result
        {
            public int ExitCode;
            public string Output;
        }

        public static Process Start(string file, string[] args, IDictionary<string, string> env = null)
        {
            var info = new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WorkingDirectory = ProgramDir
            };
            // Each argument is wrapped in double quotes with inner quotes backslash-escaped, so a
            // path with spaces stays one argument.
            foreach (string arg in args) info.Arguments += " \"" + arg.Replace("\"", "\\\"") + "\"";
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (env != null) foreach (var e in env) info.EnvironmentVariables[e.Key] = e.Value;
            return Process.Start(info);
        }

        public static Result Run(string file, string[] args, IDictionary<string, string> env = null, string input = "", int timeoutSeconds = 120)
        {
            using (Process p = Start(file, args, env))
            {
                // Closing standard input after writing lets a program that reads it see the end of
                // its input.
                p.StandardInput.Write(input);
                p.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read to the end,
                // so neither pipe can fill and block the child; the error text is appended after
                // the output.
                var error = p.StandardError.ReadToEndAsync();
                string output = p.StandardOutput.ReadToEnd();
                // The timeout is given in seconds, so the default of 120 waits 120000 ms before
                // the assertion fails.
                Assert.True(p.WaitForExit(timeoutSeconds * 1000), file + " did not end");
                return new Result { ExitCode = p.ExitCode, Output = output + error.Result };
            }
        }

        /// <summary>
        /// Starts Solvodex.exe with Mono, as the ERP does.
        /// </summary>
        public static Result RunProgram(string[] args, IDictionary<string, string> env = null, string input = "")
        {
            return Run("mono", ProgramArguments(args), env, input);
        }

        public static string[] ProgramArguments(string[] args)
        {
            var all = new List<string> { Path.Combine(ProgramDir, "Solvodex.exe") };
            all.AddRange(args);
            return all.ToArray();
        }
    }
}
