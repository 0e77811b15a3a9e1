/*
 * Runs as an installer step that reads setup parameters, checks that the remoting server answers,
 * and points the client config file at that server. Install copies svraddr, target and ntapp from
 * the install context into the saved state, defaulting the address to localhost. It then calls
 * chkSvrConn in a loop until the check succeeds or the user ignores or aborts. chkSvrConn pings
 * the host through PingSvrSucc, then registers a temporary TCP channel and calls GetSvrDateTime on
 * a remote PubIO proxy at port 9002. Finally, WriteOption rewrites every client url in the config
 * file to use the chosen address.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Windows.Forms;
using System.Xml;
using System.Xml.XPath;
using velnoLio;

namespace CustomSteps.Install
{
    /// <summary>
    /// 此安装项用以设置服务端对象的连接信息
    /// </summary>
    [System.ComponentModel.RunInstallerAttribute(true)]
    public class SetupCust : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Holds designer components; it is created in InitializeComponent and released in Dispose.
        /// </summary>
        private System.ComponentModel.Container components = null;

        public SetupCust()
        {
            // 该调用是设计器所必需的。
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
        #endregion

        /// <summary>
        /// 此方法用以检测能否取得连接，并保存信息到stateSaver变量中
        /// </summary>
        /// <param name="stateSaver"></param>
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            string msg = "";
            // Calls the base installer, which runs any nested installers, before the parameters
            // are read.
            base.Install(stateSaver);
            try
            {
                // Without a context there are no parameters, so nothing is saved, checked or
                // written.
                if (this.Context == null) return;
                StringDictionary p = this.Context.Parameters;
                // Keys are copied into an array before the loop. StringDictionary stores them
                // lowercased, so the comparisons below also match mixed-case names such as
                // SvrAddr.
                string[] keys = new string[p.Count];
                p.Keys.CopyTo(keys, 0);
                for (int i = 0; i < keys.Length; i++)
                {
                    msg += "Key :" + keys[i] + "; Value : " + p[keys[i]].ToString() + "\n";
                    if (keys[i].Equals("svraddr"))
                        stateSaver.Add(keys[i], p[keys[i]].ToString());
                    else if (keys[i].Equals("target"))
                        stateSaver.Add(keys[i], p[keys[i]].ToString());
                    else if (keys[i].Equals("ntapp"))
                        stateSaver.Add(keys[i], p[keys[i]].ToString());
                }
                // Falls back to the local machine when no address was passed, so WriteOption
                // always finds an address.
                if (!stateSaver.Contains("svraddr"))
                    stateSaver.Add("svraddr", "localhost");
                string svraddr = stateSaver["svraddr"].ToString();
                msg += "setting serverip...";

                string reason = "";
                bool okConnect = chkSvrConn(ref reason, svraddr);
                // Retry runs the check again. Abort throws InstallException, which makes the
                // installer fail and roll back. Ignore leaves the loop, so the config is still
                // written with the unverified address.
                while (!okConnect)
                {
                    DialogResult r = MessageBox.Show("服务器" + svraddr + "连接异常，\n" + reason + "\n你可以终止安装；或启动服务器后重试；\n也可以忽略此错误，继续安装！以后直接修改安装目录下的config文件", "连接异常", MessageBoxButtons.AbortRetryIgnore, MessageBoxIcon.Question);
                    if (r == DialogResult.Abort)
                        throw new InstallException("安装过程被用户中止！将自动返回到安装前的状态！");
                    else if (r == DialogResult.Ignore)
                        break;
                    okConnect = chkSvrConn(ref reason, svraddr);
                }
                // Needs target and ntapp in stateSaver; if either was not passed, the resulting
                // exception is wrapped by the general handler below.
                WriteOption(stateSaver);
            }
            catch (InstallException ex)
            {
                // Rethrows the user's abort so its message reaches the installer without the stack
                // details added below.
                throw ex;
            }
            catch (Exception ex)
            {
                msg = ex.Message + "\n" + msg;
                // Any other failure becomes an InstallException carrying message, source, stack
                // trace and inner message, so setup stops and rolls back.
                throw new InstallException(ex.Message + "\n" + ex.Source + "\n" + ex.StackTrace + "\n" + (ex.InnerException != null ? ex.InnerException.Message : "") + ex.TargetSite);
            }
            finally
            {
                // Writes the collected parameter log whether the install succeeded or failed.
                EventLog.WriteEntry("安装客户端", msg, System.Diagnostics.EventLogEntryType.Error);
            }
        }

        #region 测试连接辅助函数
        private bool chkSvrConn(ref string msg, string svraddr)
        {
            bool ret = false;
            TcpChannel chan = new TcpChannel(0);
            System.Runtime.Remoting.Channels.ChannelServices.RegisterChannel(chan);
            try
            {
                if (!SetupCust.PingSvrSucc(svraddr))
                    msg = "无法连接到指定的服务器，可能的原因是：\n1.网络不通\n2.服务器未开\n3.IP地址设置有误";
                else
                {
                    msg = "服务器" + svraddr + "可达。";
                    // Creating the proxy does not contact the server; the first network round trip
                    // is GetSvrDateTime, and its failure lands in the catch block.
                    object obj = Activator.GetObject(typeof(velnoLio.PubIO), @"tcp://" + svraddr + ":9002/PubIO");
                    object okobj = ((PubIO)obj).GetSvrDateTime();
                    if (okobj == null)
                        msg += "能成功创建服务端代理，但不能定位到指定的测试服务对象！可能的原因是：服务端程序启动异常，请查看服务器上的日志（控制面板->管理工具->事件查看器）";
                    else
                    {
                        msg += "服务定位正常，服务器时间为：" + okobj;
                        ret = true;
                    }
                }
                EventLog.WriteEntry("测试服务器连接", msg, System.Diagnostics.EventLogEntryType.Information);
            }
            catch (System.Exception e)
            {
                // Appends to the reachable-host text already in msg, so the message reads as host
                // reachable but service missing.
                msg += "但不能建指定的服务程序代理！可能的原因是：\n1.本系统的相应的服务端程序没有启动（控制面板->管理工具->服务）\n2.服务端程序启动异常，请查看服务器上的日志（控制面板->管理工具->事件查看器）\n3.服务器上还未安装相应的服务端程序\n具体错误原因是：" + e.Message;
                EventLog.WriteEntry("测试服务端连接", "测试结果：\n" + msg + "\n内部错误：" + e.Message, System.Diagnostics.EventLogEntryType.Error);
                MessageBox.Show("测试结果：\n" + msg + "\n内部错误：" + e.Message + "\n" + e.Source + "\n" + e.StackTrace + "\n" + (e.InnerException != null ? e.InnerException.Message : "") + e.TargetSite);
            }
            finally
            {
                System.Runtime.Remoting.Channels.ChannelServices.UnregisterChannel(chan);
            }
            // True only when the ping succeeded and the remote call returned a value.
            return ret;
        }

        /// <summary>
        /// PingSvrSucc连接到指定的ip地址来判断是否正常
        /// </summary>
        /// <param name="svraddr"></param>
        /// <returns></returns>
        public static bool PingSvrSucc(string svraddr)
        {
            // Runs the system ping with the address as its only argument and reads its output
            // after it exits; a failure to start propagates to the caller.
            ProcessStartInfo objpsi = new ProcessStartInfo("ping");
            objpsi.Arguments = svraddr;
            objpsi.UseShellExecute = false;
            objpsi.RedirectStandardInput = true;
            objpsi.RedirectStandardOutput = true;
            objpsi.RedirectStandardError = true;
            objpsi.CreateNoWindow = true;
            objpsi.WindowStyle = ProcessWindowStyle.Hidden;
            Process objp = Process.Start(objpsi);
            objp.WaitForExit();
            string strValue = objp.StandardOutput.ReadToEnd();
            objp.Dispose();
            // Success requires a loss figure of 0% in ping's summary, such as "(0% loss)" or, on a
            // Chinese Windows, "(0% 丢失)", so any lost packet counts as unreachable.
            return System.Text.RegularExpressions.Regex.IsMatch(strValue, @"(?<!\d)0%");
        }
        #endregion

        public static void WriteOption(IDictionary stateSaver)
        {
            string msg = "";
            XmlDocument doc = new XmlDocument();
            string svraddr = stateSaver["svraddr"].ToString();
            // Plain concatenation, so target must end with a path separator: target C:\App\ and
            // ntapp Client give C:\App\Client.exe.config.
            string ntCfgFile = stateSaver["target"].ToString() + stateSaver["ntapp"].ToString() + ".exe.config";
            doc.Load(ntCfgFile);
            msg += "after doc load";
            XmlNode client0 = doc.SelectSingleNode("configuration/system.runtime.remoting/application/client");
            if (client0 != null)
            {
                // The client element's own url is replaced outright, so it must already have a url
                // attribute.
                client0.Attributes["url"].Value = "tcp://" + svraddr + ":9002/PubIO";
                msg += ";set svrobj url=tcp://" + svraddr + ":9002/PubIO";
                foreach (XmlNode node in client0.SelectNodes("*"))
                {
                    string url = node.Attributes["url"].Value;
                    string[] strs = url.Split(':');
                    node.Attributes["url"].Value = strs[0] + "://" + svraddr + ":" + strs[2];
                }
                // Saved only when the client element exists; otherwise the exception below aborts
                // the install through Install's handler.
                doc.Save(ntCfgFile);
                msg += "after svrobj url";
            }
            else
                throw new Exception("配置文件中没有声明相应的服务端对象。");
        }

    }
}
