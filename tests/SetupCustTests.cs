using System;
using System.Collections;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using CustomSteps.Install;
using velnoLio;
using Xunit;

namespace CustomSteps.Tests
{
    /// <summary>
    /// Runs the server stand-in, puts stubs/ first on PATH and keeps the event log in a folder.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Goes four parent folders up from the test output folder, so the stubs folder must sit
        /// that far above the built test assembly.
        /// </summary>
        public readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
        /// <summary>
        /// The GUID in "N" form is 32 hex digits with no hyphens, so each fixture gets its own log
        /// folder.
        /// </summary>
        public readonly string EventLog = Path.Combine(Path.GetTempPath(), "CustomSteps.EventLog." + Guid.NewGuid().ToString("N"));
        private readonly Process server;

        public ServerFixture()
        {
            Environment.SetEnvironmentVariable("PATH", this.Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // With a "local:" value, Mono's EventLog writes entries as files under this folder,
            // which ReadEventLog then reads back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + this.EventLog);
            // The path is quoted so a build folder that contains spaces still reaches mono as one
            // argument.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PubIOServer.exe") + "\"");
            psi.UseShellExecute = false;
            // Standard output is redirected so the constructor can block on the server's first
            // line, which is printed after it has registered its channel and service.
            psi.RedirectStandardOutput = true;
            this.server = Process.Start(psi);
            // The first line says that it serves; null when it ended, such as when a server already serves.
            this.server.StandardOutput.ReadLine();
        }

        public string ReadEventLog()
        {
            // Joins the text of every .log file under the folder; if nothing has been logged yet,
            // the folder is missing and GetFiles throws.
            return string.Concat(Directory.GetFiles(this.EventLog, "*.log", SearchOption.AllDirectories).Select(File.ReadAllText));
        }

        public void Dispose()
        {
            // The server sleeps forever and normally has to be killed; it may already have exited
            // if it could not bind its port.
            if (!this.server.HasExited)
                this.server.Kill();
            this.server.Dispose();
            if (Directory.Exists(this.EventLog))
                Directory.Delete(this.EventLog, true);
        }
    }

    public class SetupCustTests : IClassFixture<ServerFixture>, IDisposable
    {
        private readonly ServerFixture fixture;
        /// <summary>
        /// Ends with a separator because file names are appended to it by plain string
        /// concatenation, both here and in the state passed to SetupCust.
        /// </summary>
        private readonly string target = Path.Combine(Path.GetTempPath(), "CustomSteps." + Guid.NewGuid().ToString("N")) + Path.DirectorySeparatorChar;

        public SetupCustTests(ServerFixture fixture)
        {
            this.fixture = fixture;
            Directory.CreateDirectory(this.target);
        }

        public void Dispose()
        {
            Directory.Delete(this.target, true);
        }

        /// <summary>
        /// Arguments alternate key and value, e.g. ("target", t, "ntapp", "Client") sets two
        /// parameters at i = 0 and i = 2; an odd count throws at keyValues[i + 1].
        /// </summary>
        private Hashtable Install(params string[] keyValues)
        {
            SetupCust setup = new SetupCust();
            setup.Context = new InstallContext();
            for (int i = 0; i < keyValues.Length; i += 2)
                setup.Context.Parameters[keyValues[i]] = keyValues[i + 1];
            Hashtable state = new Hashtable();
            setup.Install(state);
            return state;
        }

        private string CopyClientConfig()
        {
            // The file name must match the ntapp value "Client" used by the Install tests.
            string config = this.target + "Client.exe.config";
            File.Copy(Path.Combine(this.fixture.Stubs, "Client.exe.config"), config);
            return config;
        }

        private static Hashtable State(string svraddr, string target, string ntapp)
        {
            Hashtable state = new Hashtable();
            state["svraddr"] = svraddr;
            state["target"] = target;
            state["ntapp"] = ntapp;
            return state;
        }

        [Fact]
        public void Install_KeepsOnlyItsParametersAndPointsTheConfigAtTheServer()
        {
            string config = this.CopyClientConfig();

            // "logfile" is passed as well, but the state must hold only the three keys checked
            // below.
            Hashtable state = this.Install("svraddr", "localhost", "target", this.target, "ntapp", "Client", "logfile", "setup.log");

            Assert.Equal(3, state.Count);
            Assert.Equal("localhost", state["svraddr"]);
            Assert.Equal(this.target, state["target"]);
            Assert.Equal("Client", state["ntapp"]);
            string text = File.ReadAllText(config);
            Assert.Contains("<client url=\"tcp://localhost:9002/PubIO\">", text);
            Assert.Contains("url=\"tcp://localhost:9002/PubIO\" />", text);
            string log = this.fixture.ReadEventLog();
            Assert.Contains("Source: 测试服务器连接", log);
            Assert.Contains("服务器时间为：", log);
            Assert.Contains("Key :target; Value : " + this.target, log);
        }

        [Fact]
        public void Install_WithoutSvraddr_TakesLocalhost()
        {
            string config = this.CopyClientConfig();

            Hashtable state = this.Install("target", this.target, "ntapp", "Client");

            Assert.Equal("localhost", state["svraddr"]);
            Assert.Contains("<client url=\"tcp://localhost:9002/PubIO\">", File.ReadAllText(config));
        }

        [Fact]
        public void Install_WithoutTheConfig_ThrowsInstallExceptionAndStillLogs()
        {
            // No config is copied here, so Install fails, yet the target parameter must already be
            // in the log.
            Assert.Throws<InstallException>(() => this.Install("svraddr", "localhost", "target", this.target, "ntapp", "Client"));
            Assert.Contains("Key :target; Value : " + this.target, this.fixture.ReadEventLog());
        }

        [Fact]
        public void PingSvrSucc_IsTrueOnlyForAReachableHost()
        {
            Assert.True(SetupCust.PingSvrSucc("localhost"));
            // The .invalid top-level domain is reserved and never resolves.
            Assert.False(SetupCust.PingSvrSucc("nohost.invalid"));
        }

        [Fact]
        public void PingSvrSucc_ReadsAChineseSummary()
        {
            string ping = Path.Combine(this.target, "ping");
            // This script shadows the real ping through PATH and prints only a summary line in the
            // Chinese format that PingSvrSucc must recognise.
            File.WriteAllText(ping, "#!/bin/sh\necho '    数据包: 已发送 = 4，已接收 = 4，丢失 = 0 (0% 丢失)，'\n");
            // WaitForExit makes sure the script is executable before PingSvrSucc runs it.
            Process.Start("chmod", "+x " + ping).WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            Environment.SetEnvironmentVariable("PATH", this.target + Path.PathSeparator + path);
            try
            {
                Assert.True(SetupCust.PingSvrSucc("localhost"));
            }
            finally
            {
                // PATH is restored even when the assertion fails, so later tests find the usual
                // ping again.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        [Fact]
        public void WriteOption_PointsEveryChildAtTheServerKeepingSchemeAndPort()
        {
            File.WriteAllText(this.target + "App.exe.config",
                "<configuration><system.runtime.remoting><application><client url=\"tcp://old:9002/PubIO\">" +
                "<!-- services --><wellknown url=\"tcp://old:9002/PubIO\" /><wellknown url=\"http://old:8080/Other.rem\" />" +
                "</client></application></system.runtime.remoting></configuration>");

            SetupCust.WriteOption(State("newhost", this.target, "App"));

            string text = File.ReadAllText(this.target + "App.exe.config");
            Assert.Contains("<client url=\"tcp://newhost:9002/PubIO\">", text);
            Assert.Contains("<wellknown url=\"tcp://newhost:9002/PubIO\" />", text);
            // The http entry keeps its scheme, its port 8080 and its path; only the host is
            // replaced.
            Assert.Contains("<wellknown url=\"http://newhost:8080/Other.rem\" />", text);
        }

        [Fact]
        public void WriteOption_WithoutClientElement_Throws()
        {
            File.WriteAllText(this.target + "App.exe.config", "<configuration><system.runtime.remoting><application /></system.runtime.remoting></configuration>");

            // Assert.Throws matches the exact type, so this requires a plain Exception and not a
            // subclass.
            Exception ex = Assert.Throws<Exception>(() => SetupCust.WriteOption(State("newhost", this.target, "App")));
            Assert.Equal("配置文件中没有声明相应的服务端对象。", ex.Message);
        }

        [Fact]
        public void GetSvrDateTime_ThroughRemoting_ReturnsTheServersClock()
        {
            TcpClientChannel channel = new TcpClientChannel();
            ChannelServices.RegisterChannel(channel, false);
            try
            {
                DateTime before = DateTime.Now;
                PubIO pubIO = (PubIO)Activator.GetObject(typeof(PubIO), "tcp://localhost:9002/PubIO");
                DateTime svrTime = pubIO.GetSvrDateTime();
                // Client and server run on the same machine, so the server's clock must fall
                // between the two local readings, with one second of slack on each side.
                Assert.InRange(svrTime, before.AddSeconds(-1), DateTime.Now.AddSeconds(1));
            }
            finally
            {
                // The channel is unregistered even on failure, so a later registration under the
                // same name does not throw.
                ChannelServices.UnregisterChannel(channel);
            }
        }
    }
}
